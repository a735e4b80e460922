/*
 * Serves the download of a generated Word analysis. The id is looked up in ServicioWordAnalisis;
 * the entry must belong to the signed-in user, and the company access check runs before the
 * company is loaded. The document is then built from the company and the entry. The result is
 * returned as a .docx file, or the page is rendered with a message when the entry is gone or the
 * build fails.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Word;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Reportes.AnalisisFinanciero;

public class DescargarModel : PageModel
{
    private readonly ServicioWordAnalisis servicio;
    private readonly AppDbContext db;

    public const string MensajeVencido =
        "El enlace venció o el sitio se reinició; pídele a tu IA que vuelva a generar el Word.";

    public string Mensaje { get; private set; } = MensajeVencido;

    public DescargarModel(ServicioWordAnalisis servicio, AppDbContext db)
    {
        this.servicio = servicio;
        this.db = db;
    }

    public async Task<IActionResult> OnGetAsync(string? id, CancellationToken ct)
    {
        // Set first so every outcome, file or message page, goes out with no-store.
        Response.Headers.CacheControl = "no-store";

        var entrada = servicio.Buscar(id);
        // An unknown or expired id renders the page with the default MensajeVencido text.
        if (entrada is null) return Page();

        // An entry owned by another user answers 404, the same as a missing company.
        if (UsuarioActual.Id(User) != entrada.UsuarioId) return NotFound();

        await new AccesoEmpresas(db, entrada.UsuarioId).ExigirAsync(entrada.EmpresaId, ct);

        var empresa = await db.Empresas.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == entrada.EmpresaId, ct);
        if (empresa is null) return NotFound();

        var documento = await servicio.ArmarAsync(empresa, entrada, ct);
        // Null content means the build failed: Error is shown if present, otherwise a generic
        // text.
        if (documento.Contenido is null)
        {
            Mensaje = documento.Error ?? "No se pudo armar el Word.";
            return Page();
        }

        return File(documento.Contenido,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document", documento.NombreArchivo);
    }
}
