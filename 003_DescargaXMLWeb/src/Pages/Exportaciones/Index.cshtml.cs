/*
 * Razor page where an authenticated user requests an export of companies' data, filtered by date
 * range, content, voucher types and direction, then follows its progress and downloads its ZIP
 * packages. The GET handler resolves which companies are selected, fills default dates, lists the
 * user's requests from the export folder and loads the one named by Id. The POST handler validates
 * the dates, narrows the companies with AccesoEmpresas and passes a FiltroExportacion to the
 * service. On error it redirects back with the filter in the query string; on success it redirects
 * to the new id. Every folder call passes the authenticated user name along with the export id.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Exportacion;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace DescargaXML.Web.Pages.Exportaciones;

[Authorize]
public class IndexModel(ServicioExportaciones servicio, CarpetaExportaciones carpeta, AppDbContext db) : PageModel
{
    /// <summary>
    /// Bound on GET as well, so a redirect carrying id selects the export loaded into Actual.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid? Id { get; set; }
    [FromQuery] public List<int> EmpresaIds { get; set; } = [];
    /// <summary>
    /// RutaSolicitud always sends this as true, so after a failed post the resolver gets the flag
    /// together with the posted companies.
    /// </summary>
    [FromQuery] public bool Filtrado { get; set; }
    [FromQuery] public DateTime? FechaInicio { get; set; }
    [FromQuery] public DateTime? FechaFin { get; set; }
    [FromQuery] public ContenidoExportacion Contenido { get; set; }
    [FromQuery] public List<string> TiposComprobante { get; set; } = [];
    [FromQuery] public List<string> TiposComprobanteExcluidos { get; set; } = [];
    [FromQuery] public SentidoFiltro Sentido { get; set; } = SentidoFiltro.Todos;

    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public IReadOnlyList<EstadoExportacion> Solicitudes { get; private set; } = Array.Empty<EstadoExportacion>();
    public EstadoExportacion? Actual { get; private set; }
    public string? Aviso { get; private set; }

    /// <summary>
    /// Recomputed on every access from the included and excluded lists.
    /// </summary>
    public SeleccionLista SelTipos =>
        SeleccionListaWeb.Tipos(TiposComprobante, TiposComprobanteExcluidos);

    public ListaFiltroModel ListaTipos => ListaFiltroModel.Tipos(SelTipos);

    /// <summary>
    /// Throws rather than returning an empty name, because the name keys every read and write in
    /// the export folder.
    /// </summary>
    private string Usuario => User.Identity?.Name
        ?? throw new InvalidOperationException("No hay un usuario autenticado.");

    public async Task OnGetAsync(CancellationToken ct)
    {
        var usuarioId = UsuarioActual.Id(User);
        EmpresaIds = await new ServicioEmpresaPredeterminada(db).ResolverAsync(usuarioId, EmpresaIds, Filtrado, ct);

        // Inactive companies are included, and the list is sorted by RFC.
        Empresas = [.. (await new AccesoEmpresas(db, usuarioId).EmpresasVisiblesAsync(ct,
            incluirInactivas: true)).OrderBy(e => e.Rfc)];

        // El rango enviado por el usuario se conserva al cambiar de exportación; sólo
        // se ofrecen fechas sensatas cuando todavía no existe ninguna.
        var hoy = DateTime.Today;
        // If today is the 17th, an empty range becomes the 1st of this month through the 17th;
        // values from the query or from RutaSolicitud are left as they are.
        FechaInicio ??= new DateTime(hoy.Year, hoy.Month, 1);
        FechaFin ??= hoy;

        Solicitudes = carpeta.Listar(Usuario);
        if (Id is { } id) Actual = carpeta.Leer(Usuario, id);
        // Set by the POST handlers just before they redirect.
        Aviso = TempData["Aviso"] as string;
    }

    public async Task<IActionResult> OnPostSolicitarAsync(List<int> empresaIds, DateTime fechaInicio,
        DateTime fechaFin, ContenidoExportacion contenido, List<string>? tiposComprobante,
        List<string>? tiposComprobanteExcluidos, SentidoFiltro sentido, CancellationToken ct)
    {
        // Dates are checked before any database access or service call.
        if (!FechaValida(fechaInicio) || !FechaValida(fechaFin))
        {
            TempData["Aviso"] = "Indica un rango de fechas válido.";
            return RedirectToPage("/Exportaciones/Index",
                RutaSolicitud(empresaIds, fechaInicio, fechaFin, contenido, tiposComprobante, tiposComprobanteExcluidos, sentido));
        }

        // The restricted list replaces the posted one, so an error redirect carries only the
        // companies the user may access.
        empresaIds = await new AccesoEmpresas(db, UsuarioActual.Id(User)).RestringirAsync(empresaIds, ct);
        var tipos = SeleccionListaWeb.Tipos(tiposComprobante, tiposComprobanteExcluidos);
        var filtro = new FiltroExportacion(empresaIds, fechaInicio, fechaFin, contenido) { Tipos = tipos, Sentido = sentido };
        var r = await servicio.SolicitarAsync(Usuario, filtro, ct);
        // A null Id means the service refused the request, and its Error becomes the notice.
        if (r.Id is null)
        {
            TempData["Aviso"] = r.Error;
            return RedirectToPage("/Exportaciones/Index",
                RutaSolicitud(empresaIds, fechaInicio, fechaFin, contenido, tiposComprobante, tiposComprobanteExcluidos, sentido));
        }
        // With only route values this redirects to the current page, where the id binds to Id.
        return RedirectToPage(new { id = r.Id });
    }

    public static string DescribirFiltro(MetaExportacion meta) =>
        string.Join(", ", DescribirPartesFiltro(meta));

    private static List<string> DescribirPartesFiltro(MetaExportacion meta)
    {
        var partes = new List<string>();
        if (meta.Sentido != SentidoFiltro.Todos)
            partes.Add(meta.Sentido == SentidoFiltro.Emitidas ? "emitidas" : "recibidas");
        if (!meta.Tipos.EsTodas) partes.Add("tipos " + SeleccionListaWeb.Describir(meta.Tipos));
        return partes;
    }

    /// <summary>
    /// A missing date binds as default. Dates before 2000 and any date on the last representable
    /// day are also rejected.
    /// </summary>
    private static bool FechaValida(DateTime f) =>
        f != default && f.Year >= 2000 && f.Date < DateTime.MaxValue.Date;

    private static Microsoft.AspNetCore.Routing.RouteValueDictionary RutaSolicitud(List<int> empresaIds,
        DateTime fechaInicio, DateTime fechaFin, ContenidoExportacion contenido,
        List<string>? tipos, List<string>? tiposExcluidos, SentidoFiltro sentido)
    {
        // Keys match the [FromQuery] property names so OnGetAsync reads them back after the
        // redirect.
        var ruta = new Microsoft.AspNetCore.Routing.RouteValueDictionary
        {
            ["EmpresaIds"] = empresaIds ?? [],
            ["Filtrado"] = true,
            ["Contenido"] = contenido.ToString()
        };
        // An invalid date is left out, so the GET handler falls back to its default range.
        if (FechaValida(fechaInicio)) ruta["FechaInicio"] = fechaInicio.ToString("yyyy-MM-dd");
        if (FechaValida(fechaFin)) ruta["FechaFin"] = fechaFin.ToString("yyyy-MM-dd");
        if (sentido != SentidoFiltro.Todos) ruta["Sentido"] = sentido.ToString();
        // Empty type lists are left out of the query string.
        if (tipos is { Count: > 0 }) ruta["TiposComprobante"] = tipos;
        if (tiposExcluidos is { Count: > 0 }) ruta["TiposComprobanteExcluidos"] = tiposExcluidos;
        return ruta;
    }

    /// <summary>
    /// Unlike NotFound(), this returns a 404 whose HTML page explains the situation and links back
    /// to the list.
    /// </summary>
    private ContentResult NoExiste()
    {
        // Ampersands must be escaped before angle brackets; in the other order, the "&" inside
        // each "&lt;" would be escaped again.
        var mensaje = ("Esta exportación ya no existe (se eliminó al cerrar sesión o pasaron 2 horas). "
            + "Solicítala de nuevo desde Exportaciones.").Replace("&", "&amp;").Replace("<", "&lt;");
        var enlace = "/Exportaciones";
        var texto = "Ir a Exportaciones";
        return new()
        {
            StatusCode = StatusCodes.Status404NotFound,
            ContentType = "text/html; charset=utf-8",
            Content = "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Exportación no disponible</title></head>"
                + $"<body><p>{mensaje}</p><p><a href=\"{enlace}\">{texto}</a></p></body></html>",
        };
    }

    // JSON para que la página siga el avance sin recargarse.
    public IActionResult OnGetEstado(Guid id)
    {
        // Null when this user has no export with that id.
        var e = carpeta.Leer(Usuario, id);
        if (e is null) return NotFound();
        return new JsonResult(new
        {
            total = e.Meta.TotalPaquetes,
            error = e.Error,
            paquetes = e.Paquetes.Select(p => new { numero = p.Numero, listo = p.Listo, primero = p.PrimerCfdi, ultimo = p.UltimoCfdi }),
        });
    }

    public async Task<IActionResult> OnGetDescargarAsync(Guid id, int n, CancellationToken ct)
    {
        var e = carpeta.Leer(Usuario, id);
        if (e is null) return NoExiste();
        // Package numbers are 1-based: with TotalPaquetes 5, n=0 or n=6 gives a plain 404.
        if (n < 1 || n > e.Meta.TotalPaquetes) return NotFound();
        var ruta = carpeta.RutaPaquete(Usuario, id, n);
        if (!System.IO.File.Exists(ruta)) return NoExiste();

        // El registro de bitácora es best-effort: si falla (base de datos
        // indisponible, p. ej.) hay que descartar también su entidad, que de
        // quedarse en Added la reintentaría cualquier SaveChanges posterior.
        var log = new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = e.Meta.EmpresaIds.Count == 1 ? e.Meta.EmpresaIds[0] : null,
            Tipo = TipoEvento.Exportacion,
            Exito = true,
            Mensaje = $"Paquete {n} de {e.Meta.TotalPaquetes} de la exportación {id:N} descargado por {Usuario}."
        };
        // The log entry records a company only when the export covers exactly one. Cancellation
        // propagates; any other save failure is swallowed and the download continues.
        try
        {
            db.Logs.Add(log);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            db.Entry(log).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
        }

        // Uses the first 8 hex digits of the id and two-digit numbers; package 3 of 12 is named
        // cfdi-xxxxxxxx-paquete-03-de-12.zip.
        var nombre = $"cfdi-{id.ToString("N").Substring(0, 8)}-paquete-{n:00}-de-{e.Meta.TotalPaquetes:00}.zip";
        // The file can disappear after the Exists check. FileNotFound and DirectoryNotFound both
        // derive from IOException, so any IO error here gives the same page.
        try
        {
            // FileShare.Read lets other readers open the package at the same time. The
            // FileStreamResult disposes the stream once the response is sent.
            var stream = new System.IO.FileStream(ruta, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            return File(stream, "application/zip", nombre);
        }
        catch (Exception ex) when (ex is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException or System.IO.IOException)
        {
            return NoExiste();
        }
    }
}
