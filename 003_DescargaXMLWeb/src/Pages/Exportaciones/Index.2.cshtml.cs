/*
 * Drives the page where a client requests exports of their companies' data, follows their progress
 * and downloads the finished packages. A GET loads the company selector, resets the form, shows
 * the export named in the URL on top and lists the user's other exports. A POST checks the dates,
 * submits the request and redirects back with the new id, so the same GET path then shows it. The
 * Estado handler returns package progress as JSON for live polling, and Descargar serves a
 * finished package file. Every service call passes RfcAutenticado().
 */
using DescargaXML.Core.Exportacion;
using DescargaXML.Core.Reportes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Exportaciones;

[Authorize(Policy = Politicas.RequiereCliente)]
public sealed partial class IndexModel : PageModel
{
    private readonly IExportacionService _exportaciones;

    public IndexModel(IExportacionService exportaciones)
    {
        _exportaciones = exportaciones;
    }

    public IReadOnlyList<SelectorEmpresa> Empresas { get; private set; } = [];

    // Filtros del FORMULARIO de solicitud.
    public IReadOnlyList<int> EmpresaIds { get; private set; } = [];
    public DateTime? FechaInicio { get; private set; }
    public DateTime? FechaFin { get; private set; }
    public TipoComprobante? Tipo { get; private set; }
    public SentidoFiltro Sentido { get; private set; } = SentidoFiltro.Todas;
    public ContenidoExportacion Contenido { get; private set; } = ContenidoExportacion.Ambos;

    public string? Aviso { get; private set; }

    /// <summary>Id de la exportación pedida en la URL, aunque ya no exista.</summary>
    public Guid? Id { get; private set; }

    /// <summary>La exportación que se muestra en la parte superior de la página.</summary>
    public EstadoExportacion? Actual { get; private set; }

    /// <summary>Las exportaciones activas del usuario, sin la que se muestra arriba.</summary>
    public IReadOnlyList<EstadoExportacion> Solicitudes { get; private set; } = [];

    public void OnGet(Guid? id, string? aviso)
    {
        Aviso = aviso;
        Id = id;
        Empresas = _exportaciones.EmpresasDisponibles(RfcAutenticado());
        // Puts the form back to its defaults: no companies, no dates, no type, all directions and
        // both content kinds.
        LlenarDesdeLista(Array.Empty<int>(), null, null, null, SentidoFiltro.Todas, ContenidoExportacion.Ambos);

        // If the id does not resolve, Actual stays null while Id still holds the requested value,
        // so the page can tell that the export no longer exists.
        Actual = id.HasValue ? _exportaciones.Obtener(id.Value, RfcAutenticado()) : null;

        var lista = _exportaciones.Listar(RfcAutenticado());
        // Leaves out the export already shown on top so it is not listed twice. For example, three
        // exports with one matching the id leave two here.
        Solicitudes = id.HasValue ? lista.Where(e => e.Meta.Id != id.Value).ToList() : lista;
    }

    public IActionResult OnPostSolicitar(int[]? empresaIds, DateTime? fechaInicio, DateTime? fechaFin,
        TipoComprobante? tipo, SentidoFiltro sentido, ContenidoExportacion contenido)
    {
        Empresas = _exportaciones.EmpresasDisponibles(RfcAutenticado());
        // Copies the submitted values into the form properties before validating, so a page shown
        // again with an error keeps what the user entered.
        LlenarDesdeLista(empresaIds, fechaInicio, fechaFin, tipo, sentido, contenido);

        // Only the date range is checked here. An empty company selection goes on to the service
        // unchanged.
        if (FechaInicio == null || FechaFin == null)
        {
            Aviso = "Indica el rango de fechas a exportar.";
            return Page();
        }

        var solicitud = new SolicitudExportacion(EmpresaIds, FechaInicio.Value, FechaFin.Value, Tipo, Sentido, Contenido);
        var id = _exportaciones.Solicitar(solicitud, RfcAutenticado());
        // Redirecting to this page with the new id makes OnGet show the request on top, and
        // reloading the page does not submit it again.
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Estado de una exportación para el seguimiento en vivo. 404 si ya no existe.
    /// </summary>
    public IActionResult OnGetEstado(Guid id)
    {
        var estado = _exportaciones.Obtener(id, RfcAutenticado());
        if (estado == null) return NotFound();

        // The JSON has the total package count, the error text and, for each package, its number,
        // first and last CFDI and whether it is ready.
        return new JsonResult(new
        {
            total = estado.Meta.TotalPaquetes,
            error = estado.Error,
            paquetes = estado.Paquetes.Select(p => new
            {
                numero = p.Numero,
                primerCfdi = p.PrimerCfdi,
                ultimoCfdi = p.UltimoCfdi,
                listo = p.Listo,
            }),
        });
    }

    /// <summary>Descarga un paquete ya armado.</summary>
    public async Task<IActionResult> OnGetDescargar(Guid id, int n)
    {
        var archivo = await _exportaciones.AbrirPaqueteAsync(id, n, RfcAutenticado());
        // A null result gives 404, with no message saying why the package could not be opened.
        if (archivo == null) return NotFound();
        // The third argument sets the file name the browser saves the download under.
        return PhysicalFile(archivo.Ruta, archivo.MimeType, archivo.NombreDescarga);
    }

    /// <summary>Descripción legible de los filtros de una solicitud, para mostrarlos en la lista.</summary>
    public static string DescribirFiltro(ExportacionMeta meta)
    {
        var partes = new List<string>();
        // With a type set and Sentido left at Todas, only the type name appears. With neither set,
        // the result is an empty string.
        if (meta.Tipo.HasValue) partes.Add(meta.Tipo.Value.ToString());
        if (meta.Sentido != SentidoFiltro.Todas) partes.Add(meta.Sentido.ToString());
        return string.Join(" · ", partes);
    }

    private void LlenarDesdeLista(int[]? empresas, DateTime? inicio, DateTime? fin,
        TipoComprobante? tipo, SentidoFiltro sentido, ContenidoExportacion contenido)
    {
        // A missing company list becomes empty, so EmpresaIds is never null.
        EmpresaIds = empresas ?? [];
        FechaInicio = inicio;
        FechaFin = fin;
        Tipo = tipo;
        Sentido = sentido;
        Contenido = contenido;
    }
}
