/*
 * Lets an administrator upload, download or remove the Word template for the analysis, with
 * storage and file checks left to FormatoAnalisisDespacho. An upload is read fully into memory and
 * handed to GuardarAsync, which returns null on success or an error message. Errors render the
 * page at once through Rechazar; successes redirect, and OnGet reads the message back from
 * TempData. Dates and sizes are shown in the es-MX culture.
 */
using System.Globalization;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Word;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Sube el formato Word del análisis y lo deja en uso.</summary>
[Authorize(Policy = "SoloAdministrador")]
[RequestSizeLimit(LimiteSolicitud)]
[RequestFormLimits(MultipartBodyLengthLimit = LimiteSolicitud)]
public class FormatoAnalisisModel(FormatoAnalisisDespacho formato) : PageModel
{
    /// <summary>
    /// The limit covers the whole multipart request and sits above the 10 MB file check, so a file
    /// just over 10 MB still reaches the handler and gets its own message rather than being cut off
    /// earlier.
    /// </summary>
    private const long LimiteSolicitud = 11 * 1024 * 1024;
    private const string NombreDescarga = "formato-analisis-despacho.docx";

    private readonly FormatoAnalisisDespacho _formato = formato;

    [BindProperty] public IFormFile? Archivo { get; set; }

    public InfoFormatoAnalisis? Info { get; private set; }
    public string? Aviso { get; private set; }
    public string? Error { get; private set; }

    public string FechaLegible => Info is { } Formato
        ? HoraMexico.DesdeUtc(Formato.FechaUtc)
            .ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-MX"))
        : "";

    public string TamanoLegible => Info is { } Formato ? Tamano(Formato.Tamano) : "";

    public void OnGet()
    {
        Aviso = TempData["Aviso"] as string;
        Error = TempData["Error"] as string;
        Info = _formato.Info();
    }

    public async Task<IActionResult> OnPostSubirAsync(CancellationToken ct)
    {
        if (Archivo is null || Archivo.Length == 0)
            return Rechazar("Elige un archivo .docx para subirlo.");
        if (Archivo.Length > 10 * 1024 * 1024)
            return Rechazar("El archivo pesa más de 10 MB. Reduce las imágenes o el tamaño del archivo e inténtalo de nuevo.");

        byte[] contenido;
        await using (Stream Origen = Archivo.OpenReadStream())
        using (MemoryStream Flujo = new())
        {
            await Origen.CopyToAsync(Flujo, ct);
            contenido = Flujo.ToArray();
        }

        // A non-null result is the rejection message; this local Error hides the page property of
        // the same name.
        if (await _formato.GuardarAsync(Archivo.FileName, contenido, ct) is { } Error)
            return Rechazar(Error);

        TempData["Aviso"] = "Formato guardado. Los Word del análisis financiero nuevos usan sus estilos, encabezado y pie.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnGetDescargarAsync(CancellationToken ct)
    {
        if (await _formato.LeerAsync(ct) is not { } Contenido)
        {
            TempData["Error"] = "No hay formato guardado para descargar.";
            return RedirectToPage();
        }

        return File(Contenido, "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            NombreDescarga);
    }

    public IActionResult OnPostQuitar()
    {
        bool Quitado = _formato.Quitar();
        // The outcome picks both the TempData key and the text, so OnGet shows it as a notice or
        // as an error.
        TempData[Quitado ? "Aviso" : "Error"] = Quitado
            ? "Formato quitado. Los Word del análisis financiero usarán el formato genérico."
            : "No había formato que quitar.";
        return RedirectToPage();
    }

    /// <summary>
    /// Renders instead of redirecting so Error stays on the model. Info is loaded again because
    /// OnGet does not run on this path.
    /// </summary>
    private IActionResult Rechazar(string Mensaje)
    {
        Error = Mensaje;
        Info = _formato.Info();
        return Page();
    }

    /// <summary>
    /// 1536 bytes gives ceil(1.5) = "2 KB", 1,572,864 bytes gives "1.5 MB" (1,572,864 / 1,048,576 =
    /// 1.5), and 0 gives "0 KB".
    /// </summary>
    private static string Tamano(long Bytes)
    {
        CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");
        return Bytes >= 1024 * 1024
            ? (Bytes / (1024.0 * 1024)).ToString("0.0", Cultura) + " MB"
            : Math.Ceiling(Bytes / 1024.0).ToString("0", Cultura) + " KB";
    }
}
