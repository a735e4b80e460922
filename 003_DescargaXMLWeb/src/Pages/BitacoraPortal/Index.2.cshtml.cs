/*
 * Shows a paged, filterable log of download attempts and serves the diagnostic captures stored for
 * each attempt. A normal GET runs CargarAsync: it loads the companies the user may see for the
 * selector, removes duplicate requested company ids, checks them, and queries the log with the
 * type, result and page filters. Each returned row is wrapped in FilaVista with its attached
 * captures and a notice to show beside them. The capture handler leaves all checks to
 * CapturasDiagnostico.ValidarAsync and sends the file only when that returns code 200.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.BitacoraPortal;

/// <summary>Bitácora del portal y del Buzón IMSS: cada intento de descarga y su resultado.</summary>
[AccesoRequerido(Pantalla.Auditorias)]
public partial class IndexModel(
    DalrirenSesiones dalrirenSesiones,
    IBitacoraIntentoPortal bitacora,
    IAccesoAlcance alcance) : PageModel
{
    /// <summary>
    /// Fixed row count per page; the query always receives this size.
    /// </summary>
    private const int PAGINA_TAMANO = 50;

    /// <summary>Documento por el que se filtra; null muestra todos.</summary>
    [BindProperty(SupportsGet = true)]
    public TipoDocumentoPortalSat? Tipo { get; set; }

    /// <summary>Resultado por el que se filtra; null muestra todos.</summary>
    [BindProperty(SupportsGet = true)]
    public ResultadoIntentoPortal? Resultado { get; set; }

    /// <summary>Empresas por las que se filtra; vacío muestra todas.</summary>
    [BindProperty(SupportsGet = true, Name = "empresaIds")]
    public List<int> EmpresaIds { get; set; } = [];

    /// <summary>Empresas visibles para el selector.</summary>
    public IReadOnlyList<object> ListaEmpresas { get; private set; } = [];

    /// <summary>Filas de la página actual.</summary>
    public IReadOnlyList<FilaVista> Filas { get; private set; } = [];

    /// <summary>Página actual, metadatos de paginación y la memoria de los filtros.</summary>
    public PaginaBitacora? Bitacora { get; private set; }

    public async Task OnGetAsync(int? pagina)
    {
        try
        {
            await CargarAsync(pagina);
        }
        catch (DalrirenNoDisponibleException excepcion)
        {
            // The page still renders after this error, with Filas empty and Bitacora null, so the
            // view has to handle having no page.
            ModelState.AddModelError(string.Empty, $"No se pudo consultar DALRIREN para elegir empresas. {excepcion.Message}");
        }
    }

    public async Task<IActionResult> OnGetCapturaAsync(int id, int? indice, string formato)
    {
        var val = await CapturasDiagnostico.ValidarAsync(User, id, indice, formato, bitacora, dalrirenSesiones, alcance, HttpContext.RequestAborted);

        // Any code other than 200 is returned unchanged, with the validation's error text as the
        // body.
        return val.Codigo == 200 ? PresentarCaptura(val) : StatusCode(val.Codigo, val.Error);
    }

    private async Task CargarAsync(int? pagina)
    {
        var empresasVisibles = await dalrirenSesiones.EmpresasAsync(User, HttpContext.RequestAborted);
        ListaEmpresas = empresasVisibles.Select(empresa => new { empresa.Id, empresa.RazonSocial, empresa.Rfc }).Cast<object>().ToList();

        // Repeated query values such as empresaIds=3&empresaIds=3 become [3] before checking and
        // querying.
        var empresaIds = EmpresaIds.Distinct().ToList();

        var error = ValidarEmpresasPedidas(empresaIds);
        if (error is not null)
        {
            // Leaves Filas empty and Bitacora null, so no log query runs when the requested
            // companies are rejected.
            return;
        }

        // A missing or non-positive page number becomes 1: null, 0 or -2 give 1, while 4 stays 4.
        var consulta = new ConsultaBitacoraPortal(
            empresaIds,
            Tipo,
            Resultado,
            Pagina: (pagina is null or < 1) ? 1 : pagina.Value,
            Tamano: PAGINA_TAMANO);

        Bitacora = await bitacora.ConsultarAsync(consulta, HttpContext.RequestAborted);
        Filas = Bitacora.Filas.Select(f => new FilaVista(f, CapturasDiagnostico.Adjuntas(f))).ToList();
    }

    private IActionResult PresentarCaptura(CapturasDiagnostico.ResultadoValidacion validacion)
    {
        var captura = validacion.Captura!;

        // ResponderArchivo gets the response and its return value becomes the Cache-Control
        // header, set before the file result is built.
        Response.Headers.CacheControl = CapturasDiagnostico.ResponderArchivo(Response);

        // Only the format "html" is served as HTML; every other format is sent as PNG.
        return captura.Formato == "html"
            ? PhysicalFile(validacion.RutaArchivo!, "text/html; charset=utf-8")
            : PhysicalFile(validacion.RutaArchivo!, "image/png");
    }

    /// <summary>Intento de una página con sus capturas y el aviso de captura.</summary>
    public sealed record FilaVista(FilaBitacora Fila, IReadOnlyList<CapturasDiagnostico.PaginaCaptura> Capturas)
    {
        /// <summary>Texto del aviso al lado de las capturas o null si no aplica.</summary>
        public string? AvisoCaptura
        {
            get
            {
                // The first matching check wins. Only an explicit false shows the other-server
                // notice, and it hides any capture error message.
                if (Fila.EscribioEnServidor == false)
                    return "Registrado en otra API: las capturas quedaron en ese servidor.";
                if (Fila.MensajeCaptura is not null)
                    return $"No se pudieron guardar las capturas: {Fila.MensajeCaptura}";
                // A failed attempt with no captures gets a notice; a failed attempt that has
                // captures shows none.
                if (Fila.Estado == EstadoIntentoPortalSat.Fallido && Capturas.Count == 0)
                    return "No se guardaron capturas en este intento.";
                return null;
            }
        }
    }
}
