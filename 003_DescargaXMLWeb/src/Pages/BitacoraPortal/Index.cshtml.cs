using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Datos;
using DescargaXML.PortalSat;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Web.Pages.BitacoraPortal;

// Pasos del intento del Portal — ver BitacoraPortalEnlaces.
//
// El cuerpo que no entró entero en HTML va aparte: el handler `Captura` devuelve lo guardado,
// autorizado por la empresa de ese intento.
public class IndexModel(
    ConsultaBitacoraPortal consulta,
    AppDbContext db,
    IOptions<OpcionesPortalSat> opciones) : PageModel
{
    public const string Ruta = "/Portal/Bitacora";

    public const string MensajeSinCaptura = "Sin captura";
    public const string MensajeCapturaDepurada = "La captura ya no está disponible (se guardan 30 días)";
    private readonly ConsultaBitacoraPortal _consulta = consulta;
    private readonly AppDbContext _db = db;
    private readonly string _carpetaCapturas = opciones.Value.CarpetaDiagnostico;
    private AccesoEmpresas? _acceso;
    private AccesoEmpresas Acceso =>
        _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    // GET para bookmarkear filtros.
    [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = [];
    [BindProperty(SupportsGet = true)] public TipoDocumentoPortalSat? Tipo { get; set; }
    [BindProperty(SupportsGet = true)] public ResultadoIntentoPortal? Resultado { get; set; }
    [BindProperty(SupportsGet = true)] public DateOnly? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public DateOnly? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public int Pagina { get; set; } = 1;

    /// <summary>Empresas de la flota (visibles) para el filtro.</summary>
    public IReadOnlyList<Empresa> ListaEmpresas { get; private set; } = [];

    /// <summary>La página a servir: fila, capturas con nombre, y si falta por alguna otra razón.</summary>
    public IReadOnlyList<FilaVista> Filas { get; private set; } = [];

    public PaginaBitacora? Bitacora { get; private set; }

    /// <summary>Una fila con lo que la vista necesita, ya decidido. Las capturas y el aviso de
    /// por qué faltan no se piden en la vista.</summary>
    public sealed record FilaVista(
        FilaBitacora Fila,
        IReadOnlyList<CapturasDiagnostico.PaginaCaptura> Capturas,
        string? AvisoCaptura);

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Zero or negative page numbers from the query string fall back to the first page.
        if (Pagina < 1) Pagina = 1;

        // Empresas visibles (restricción).
        var empresas = await Acceso.EmpresasVisiblesAsync(ct);
        ListaEmpresas = [.. empresas.OrderBy(e => e.RazonSocial)];

        // An empty selection is sent as null, not as an empty list; visibility still comes through
        // Acceso.
        var filtros = new FiltrosBitacora(
            EmpresaIds.Count == 0 ? null : EmpresaIds,
            Tipo,
            Resultado,
            Desde,
            Hasta);

        Bitacora = await _consulta.ConsultarAsync(Acceso, filtros, Pagina, ct);

        // El "por qué falta" lo dice el paso del intento, no adivinarlo de qué carpeta quedó
        // vacía: un intento rechazado antes de tocar el portal no deja nada que ver.
        Filas = [.. Bitacora.Filas.Select(f =>
        {
            // Only failed attempts read the capture folder; other states get no captures and no
            // notice.
            var paginas = f.Estado == EstadoIntentoPortalSat.Fallido
                ? CapturasDiagnostico.Paginas(_carpetaCapturas, f.Id)
                : [];
            string? aviso = null;
            if (f.Estado == EstadoIntentoPortalSat.Fallido && paginas.Count == 0)
            {
                // A failure at step 0 was rejected before reaching the portal, so nothing was ever
                // captured; a later step with no files means the capture is gone.
                aviso = f.PasoFallido == 0 ? MensajeSinCaptura : MensajeCapturaDepurada;
            }
            return new FilaVista(f, paginas, aviso);
        })];
    }

    /// <summary>Devuelve UNA captura del intento <paramref name="id"/>.</summary>
    public async Task<IActionResult> OnGetCapturaAsync(int id, int indice, string? formato, CancellationToken ct)
    {
        var empresaId = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.Id == id)
            .Select(i => (int?)i.EmpresaId)
            .FirstOrDefaultAsync(ct);
        // An unknown attempt ends here with 404, since there is no company to check access
        // against.
        if (empresaId is not int empresa) return NotFound();
        // Authorization uses the company of the attempt itself, and runs before any file path is
        // built or read.
        await Acceso.ExigirAsync(empresa, ct);

        if (!CapturasDiagnostico.TryFormato(formato, out var fmt)) return NotFound();
        var archivo = CapturasDiagnostico.Archivo(_carpetaCapturas, id, indice, fmt);
        if (archivo is null) return NotFound();
        return fmt == CapturasDiagnostico.Formato.Png
            ? PhysicalFile(archivo, "image/png")
            : PhysicalFile(archivo, "text/plain; charset=utf-8", Path.GetFileName(archivo));
    }
}
