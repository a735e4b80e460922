using DescargaXML.Web.Pages.Documentos;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Documentos;

/// <summary>
/// Carga manual de PDFs del portal del SAT. Sube los archivos, revisa
/// lo detectado, corrige y guarda lo bueno.
/// </summary>
[RequestSizeLimit(27_262_976)] // 25 MB + margen del formulario
[RequestFormLimits(MultipartBodyLengthLimit = 27_262_976)]
public class CargarModel(AppDbContext db, ServicioCargaManual servicio, CarpetaCargas carpeta, TimeProvider reloj) : PageModel
{
    /// <summary>Máximo de archivos por carga.</summary>
    public const int MaxArchivos = 20;

    /// <summary>Tamaño máximo de un archivo, en bytes.</summary>
    public const long MaxBytesArchivo = 5 * 1024 * 1024;

    /// <summary>Tamaño máximo total del envío, en bytes.</summary>
    public const long MaxBytesEnvio = 25L * 1024 * 1024;

    /// <summary>Los PDF subidos del lote.</summary>
    [BindProperty]
    public List<IFormFile> Archivos { get; set; } = [];

    /// <summary>
    /// Datos corregidos de cada renglón en revisión: la forma del
    /// post de Revisar y de Guardar.
    /// </summary>
    [BindProperty]
    public List<RenglonFormulario> Renglones { get; set; } = [];

    /// <summary>La carga cuya revisión se abrió (en qué lote se sigue).</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    /// <summary>Mensaje de respaldo; null si no hay qué contar.</summary>
    public string? Aviso { get; private set; }

    private string Usuario => User.Identity!.Name!;

    private const string CargaInexistente = "La carga ya no existe; vuelve a subir los PDF.";

    /// <summary>Errores a nivel de archivo (tamaño, total, carga vacía).</summary>
    public List<string> Errores { get; } = [];

    /// <summary>Lo detectado de PDF por PDF; un archivo malo no aborta a los demás.</summary>
    public IReadOnlyList<RenglonCarga> Revision { get; private set; } = [];

    /// <summary>Empresas seleccionables para los que pidan asociación.</summary>
    public SelectList Empresas { get; private set; } = new(Array.Empty<Empresa>());

    /// <summary>la pregunta sobre quién ve las Empresas, ya hecha (cacheada).</summary>
    private AccesoEmpresas? _acceso;

    /// <summary>
    /// Built once per request and shared by every access check and by the company list.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(db, UsuarioActual.Id(User));

    /// <summary>Aviso de que el RFC es de una Empresa ajena.</summary>
    public const string EmpresaNoAsignada = "Empresa no asignada a ti";

    /// <summary>
    /// Degrada un renglon a «sin Empresa» (no se escribe en ninguna) si la
    /// RFC leída es de una Empresa ajena. La pantalla ya no le ofrecería esa
    /// opción (la filtra), así que esto solo se alcanza por edición directa.
    /// Los renglones rechazados o que "Ya la tienes" no se tocan.
    /// </summary>
    private async Task RechazarSiEmpresaAjenaAsync(RenglonCarga renglon, CancellationToken ct)
    {
        // sin Empresa no hay qué juzgar; los rechazados y los ya guardados se quedan como están.
        if (renglon.EmpresaId is not { } idDeclarada) return;
        if (renglon.Estado is EstadoRenglonCarga.Rechazado
            or EstadoRenglonCarga.Guardado) return;

        if (await Acceso.PuedeAsync(idDeclarada, ct)) return;

        // The row is left pending association rather than ready, so OnPostGuardarAsync skips it
        // until a visible company is set.
        renglon.EmpresaId = null;
        renglon.Estado = EstadoRenglonCarga.FaltaCapturar;
        renglon.Mensaje = EmpresaNoAsignada;
    }

    /// <inheritdoc />
    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // Loaded first so that every Page() return, including error returns, has the company list.
        await CargarEmpresasAsync(ct);
        // The notice from OnPostGuardarAsync survives its redirect only through TempData.
        Aviso = TempData["Aviso"] as string;
        if (Id is not null) CargarRevision();
        return Page();
    }

    /// <summary>Guarda los PDF en la carpeta de la sesión y detecta lo que traen.</summary>
    public async Task<IActionResult> OnPostSubirAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        // Each upload starts a new batch, and clearing Id keeps an error page from pointing at an
        // earlier one.
        Id = null;
        if (Archivos.Count == 0)
        {
            Errores.Add("Elige al menos un PDF.");
            return Page();
        }
        if (Archivos.Count > MaxArchivos)
        {
            Errores.Add($"Máximo {MaxArchivos} archivos por carga.");
            return Page();
        }
        // The request limit of 27,262,976 bytes is 26 MiB. That leaves 1,048,576 bytes above
        // MaxBytesEnvio (26,214,400) for multipart overhead, so batches inside that margin get
        // this message instead of a server rejection.
        if (Archivos.Sum(a => a.Length) > MaxBytesEnvio)
        {
            Errores.Add("La suma de los archivos pasa de 25 MB; sube menos archivos a la vez.");
            return Page();
        }

        var id = carpeta.Crear(Usuario, reloj.GetUtcNow().UtcDateTime);
        var renglones = new List<RenglonCarga>();
        for (var i = 0; i < Archivos.Count; i++)
        {
            var f = Archivos[i];
            var nombre = Path.GetFileName(f.FileName);
            // An oversized file still gets a row under its own index, so later indices keep
            // matching upload positions. Its contents are never read.
            if (f.Length > MaxBytesArchivo)
            {
                renglones.Add(new RenglonCarga
                {
                    Indice = i,
                    NombreArchivo = nombre,
                    Estado = EstadoRenglonCarga.Rechazado,
                    Mensaje = "Pesa más de 5 MB."
                });
                continue;
            }
            // Each file reaching this point is at most 5,242,880 bytes, which bounds this
            // in-memory copy.
            using var memoria = new MemoryStream();
            await f.CopyToAsync(memoria, ct);
            var bytes = memoria.ToArray();
            var renglon = await servicio.LeerAsync(i, nombre, bytes, ct);
            // This runs before the PDF is stored, so a row downgraded here keeps its file for a
            // later association.
            await RechazarSiEmpresaAjenaAsync(renglon, ct);
            // Rejected rows never get a PDF in the folder, and AplicarYRevisarAsync skips them, so
            // nothing reads a file for them.
            if (renglon.Estado != EstadoRenglonCarga.Rechazado)
                carpeta.GuardarPdf(Usuario, id, i, ValidadorPdf.Normalizar(bytes) ?? bytes);
            renglones.Add(renglon);
        }
        // Redirecting after the post means reloading the page does not upload the files again.
        carpeta.GuardarRevision(Usuario, id, renglones);
        return RedirectToPage(new { id });
    }

    /// <summary>Aplica las correcciones al lote y lo detecta todo de nuevo (el botón "Revisar"), queda la carga a la vista.</summary>
    public async Task<IActionResult> OnPostRevisarAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        var renglones = CargarRevisionEditable();
        if (renglones is null) return Page();

        try
        {
            await AplicarYRevisarAsync(renglones, ct);
            carpeta.GuardarRevision(Usuario, Id!.Value, renglones);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or IOException)
        {
            return CargaPerdida();
        }
        return RedirectToPage(new { id = Id });
    }

    /// <summary>Guarda en la Bóveda los renglones marcados que estén listos.</summary>
    public async Task<IActionResult> OnPostGuardarAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        var renglones = CargarRevisionEditable();
        if (renglones is null) return Page();

        var guardados = 0;
        var noGuardados = new List<string>();
        try
        {
            await AplicarYRevisarAsync(renglones, ct);

            // Marks are matched by index, not by position in the post, and a repeated index counts
            // once.
            var marcados = Renglones.Where(f => f.Guardar)
                .Select(f => f.Indice).ToHashSet();
            foreach (var renglon in renglones.Where(r => marcados.Contains(r.Indice)))
            {
                // Rows already stored are skipped even when marked, so a second Guardar does not
                // store them again.
                if (renglon.Estado is EstadoRenglonCarga.Guardado)
                    continue;
                await RechazarSiEmpresaAjenaAsync(renglon, ct);
                if (renglon.Estado is not EstadoRenglonCarga.Leido)
                {
                    noGuardados.Add($"{renglon.NombreArchivo} ({renglon.Mensaje})");
                    continue;
                }
                // A missing batch or file gives null here; other IO errors reach the outer catch.
                var bytes = LeerPdfONulo(renglon.Indice);
                if (bytes is null)
                {
                    renglon.Estado = EstadoRenglonCarga.Error;
                    renglon.Mensaje = "El PDF de esta carga ya no existe; vuelve a subirlo.";
                    noGuardados.Add($"{renglon.NombreArchivo} ({renglon.Mensaje})");
                    continue;
                }
                // One failing document does not stop the batch. Once the request is cancelled, the
                // exception is not caught and ends the whole post.
                try
                {
                    var r = await servicio.GuardarAsync(renglon, bytes, Usuario, ct);
                    if (r.Guardado)
                    {
                        renglon.Estado = EstadoRenglonCarga.Guardado;
                        renglon.Mensaje = "Guardado.";
                        guardados++;
                    }
                    else
                    {
                        noGuardados.Add($"{renglon.NombreArchivo} ({r.Mensaje})");
                    }
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    // el lote sigue a pesar de un documento malo:
                    // las entidades quedaron rastreadas con los cambios del
                    // documento que falló; se limpian antes de seguir.
                    db.ChangeTracker.Clear();
                    renglon.Estado = EstadoRenglonCarga.Error;
                    // The inner message is preferred because Entity Framework wraps database
                    // errors in an outer exception.
                    renglon.Mensaje = "Error al guardar: " + (e.InnerException?.Message ?? e.Message);
                    noGuardados.Add($"{renglon.NombreArchivo} ({renglon.Mensaje})");
                }
            }
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or IOException)
        {
            return CargaPerdida();
        }

        try
        {
            // If the revision cannot be written, the documents already stored stay stored and the
            // failure only goes into the notice.
            carpeta.GuardarRevision(Usuario, Id!.Value, renglones);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or IOException)
        {
            noGuardados.Add("no se pudo actualizar la revisión de la carga");
        }

        var aviso = $"Se guardaron {guardados} documento(s).";
        if (noGuardados.Count > 0) aviso += " No se guardaron: " + string.Join("; ", noGuardados) + ".";
        TempData["Aviso"] = aviso;
        return RedirectToPage(new { id = Id });
    }

    /// <summary>El PDF normalizado de un renglón del lote; null si la carga o el archivo ya no están.</summary>
    private byte[]? LeerPdfONulo(int indice)
    {
        try
        {
            return carpeta.LeerPdf(Usuario, Id!.Value, indice);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>La carga desapareció: se dice en pantalla y no se muestra nada más.</summary>
    private IActionResult CargaPerdida()
    {
        Errores.Add(CargaInexistente);
        Revision = [];
        return Page();
    }

    /// <summary>La revisión de la sesión; si la carga ya no está, se avisa.</summary>
    private void CargarRevision()
    {
        var revision = Id is null ? null : carpeta.LeerRevision(Usuario, Id.Value);
        if (revision is null)
        {
            Errores.Add(CargaInexistente);
            Revision = [];
            return;
        }
        // Rows are shown in upload order, whatever order the stored revision has.
        Revision = revision.OrderBy(r => r.Indice).ToList();
    }

    /// <summary>
    /// Lo ya detectado, para corregir y guardar; null (y página con el aviso)
    /// si cargar fallo.
    /// </summary>
    private List<RenglonCarga>? CargarRevisionEditable()
    {
        CargarRevision();
        // This is a new list over the same row objects, so edits to the rows also show in
        // Revision.
        return Errores.Count > 0 ? null : [.. Revision];
    }

    /// <summary>
    /// Aplica los formularios sobre el estado de detección y detecta todo de
    /// nuevo. Cada renglón conserva su PDF por índice, nunca por nombre.
    /// </summary>
    private async Task AplicarYRevisarAsync(List<RenglonCarga> renglones, CancellationToken ct)
    {
        // A repeated index in the post keeps its first form; ToDictionary alone would throw on the
        // duplicate key.
        var formularios = Renglones.GroupBy(f => f.Indice).ToDictionary(g => g.Key, g => g.First());
        foreach (var renglon in renglones)
        {
            // los rechazados y los ya guardados no se re-detectan: sus
            // correcciones se ignoran.
            if (renglon.Estado is EstadoRenglonCarga.Guardado or EstadoRenglonCarga.Rechazado)
                continue;
            if (formularios.TryGetValue(renglon.Indice, out var f))
            {
                // si el PDF trae el RFC, la Empresa la manda el PDF;
                // la selección de la pantalla no compite con ella.
                if (!renglon.RfcLeido) renglon.EmpresaId = f.EmpresaId;
                Copiar(f.Datos, renglon.Datos, f.ImporteTexto);
            }
            // re-detecta con lo que haya quedado a la vista; después se revisa
            // que la Empresa sea una de las asignadas.
            var bytesRevision = carpeta.LeerPdf(Usuario, Id!.Value, renglon.Indice);
            await servicio.RevisarAsync(renglon, ct, bytesRevision);
            await RechazarSiEmpresaAjenaAsync(renglon, ct);
        }
    }

    private static void Copiar(DatosDocumento de, DatosDocumento a, string? importeTexto)
    {
        a.Tipo = de.Tipo;
        a.Fecha = de.Fecha;
        // The value belongs to the old direction, so it is dropped when the direction changes.
        // This must run before Sentido is overwritten on the next line.
        if (a.Sentido != de.Sentido) a.ValorSentido = null;
        a.Sentido = de.Sentido;
        a.Folio = de.Folio;
        a.DocumentoDeclaracion = de.DocumentoDeclaracion;
        a.Ejercicio = de.Ejercicio;
        // An annual return always gets period 0, whatever the form sent.
        a.Periodo = de.Tipo == TipoDocumentoCargado.DeclaracionAnual ? 0 : de.Periodo;
        a.NumeroOperacion = de.NumeroOperacion;
        a.TipoDeclaracion = de.TipoDeclaracion;
        // A null text leaves the current amount as it is, while an empty text clears it to null.
        if (importeTexto is not null) a.ImporteACargo = LeerImporte(importeTexto);
        a.LineaCaptura = de.LineaCaptura;
        a.TipoAcuse = de.TipoAcuse;
        a.TipoArchivo = de.TipoArchivo;
        a.Estatus = de.Estatus;
    }

    /// <summary>
    /// El importe del campo editable: número no negativo. Texto vacío (el
    /// campo se acaba de limpiar, intencional) da null; lo que deja de ser un
    /// número no negativo da un valor negativo que el servicio rechaza.
    /// </summary>
    public static decimal? LeerImporte(string texto)
    {
        var limpio = texto.Trim();
        if (limpio.Length == 0) return null;
        // Only invariant culture with a dot decimal and an optional leading sign parses. "1234.50"
        // gives 1234.50, and "-5" gives -5, which is still negative. "1,234.50" gives -1 because
        // thousands separators are not allowed.
        return decimal.TryParse(limpio, System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var importe)
            ? importe : -1m;
    }

    private async Task CargarEmpresasAsync(CancellationToken ct)
    {
        var empresas = await Acceso.EmpresasVisiblesAsync(ct);
        Empresas = new SelectList(
            empresas.OrderBy(e => e.Rfc).Select(e => new { e.Id, Texto = e.Rfc + " — " + e.RazonSocial }).ToList(),
            nameof(Empresa.Id), "Texto");
    }
}
