using DescargaXML.Core.Acceso;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.DocumentosPortal;
using DescargaXML.Web.Pages.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using ResultadoSolicitud = DescargaXML.Core.PortalSat.ResultadoSolicitud;

namespace DescargaXML.Web.Pages.ContabilidadElectronica;

/// <summary>
/// Contabilidad electrónica de las empresas por ejercicio: una fila por empresa con los archivos de cada
/// mes y del ajuste, tarjetas de resumen por clase de archivo (<see cref="TarjetasContabilidad" />) y
/// botones para pedir al portal del SAT la contabilidad de una empresa o de todas.
/// </summary>
[Authorize]
public class IndexModel : PageModel
{
    private const string Ruta = "/ContabilidadElectronica";

    private readonly AppDbContext _db;
    private readonly ServicioContabilidadElectronica _servicio;
    private readonly TimeProvider _reloj;
    private readonly ServicioIntentosPortalSat _intentos;
    private AccesoEmpresas? _acceso;

    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public IReadOnlyList<FilaContabilidadEmpresa> Filas { get; private set; } = Array.Empty<FilaContabilidadEmpresa>();

    /// <summary>Tarjetas de resumen por clase de archivo.</summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = Array.Empty<TarjetaResumen>();

    public IndexModel(AppDbContext db, ServicioContabilidadElectronica servicio, TimeProvider reloj,
        ServicioIntentosPortalSat intentos)
    {
        _db = db;
        _servicio = servicio;
        _reloj = reloj;
        _intentos = intentos;
    }

    /// <summary>Control de acceso por empresa del usuario logueado.</summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>Clasifica el tipo de archivo en el Catálogo (CT), Balanza (B), Pólizas (PL),
    /// Auxiliar de folios (XF), Auxiliar de cuentas (XC) u "Otro" (OT).</summary>
    public static string Etiqueta(TipoArchivoContabilidad t) => t switch
    {
        TipoArchivoContabilidad.Catalogo => "CT",
        TipoArchivoContabilidad.Balanza => "B",
        TipoArchivoContabilidad.Polizas => "PL",
        TipoArchivoContabilidad.AuxiliarFolios => "XF",
        TipoArchivoContabilidad.AuxiliarCuentas => "XC",
        _ => "OT"
    };

    /// <summary>Nombre legible del tipo de archivo (Catálogo de cuentas, Balanza, Pólizas...).</summary>
    public static string NombreTipo(TipoArchivoContabilidad t) => t switch
    {
        TipoArchivoContabilidad.Catalogo => "Catálogo de cuentas",
        TipoArchivoContabilidad.Balanza => "Balanza",
        TipoArchivoContabilidad.Polizas => "Pólizas",
        TipoArchivoContabilidad.AuxiliarFolios => "Auxiliar de folios",
        TipoArchivoContabilidad.AuxiliarCuentas => "Auxiliar de cuentas",
        _ => "Otro archivo"
    };

    /// <summary>Nombre legible del estatus del acuse ante el SAT.</summary>
    public static string NombreEstatus(EstatusEnvioContabilidad e) => e switch
    {
        EstatusEnvioContabilidad.Aceptado => "aceptado",
        EstatusEnvioContabilidad.Recibido => "recibido",
        EstatusEnvioContabilidad.Rechazado => "rechazado",
        _ => "otro estatus"
    };

    /// <summary>Clase CSS del color del semáforo según el estatus (aceptado/recibido/rechazado).</summary>
    public static string ClaseEstatus(EstatusEnvioContabilidad e) => e switch
    {
        EstatusEnvioContabilidad.Aceptado => "dx-ce-aceptado",
        EstatusEnvioContabilidad.Rechazado => "dx-ce-rechazado",
        _ => "dx-ce-recibido",
    };

    /// <summary>Texto de ayuda (atributo title) del indicador: qué clase de archivo y en qué estatus va.</summary>
    public static string Ayuda(EtiquetaContabilidad e) => $"{NombreTipo(e.Tipo)}: {NombreEstatus(e.Estatus)}";

    /// <summary>Nombre legible del estado de un intento ante el portal del SAT.</summary>
    public static string NombreEstadoIntento(EstadoIntentoPortalSat e) => e switch
    {
        EstadoIntentoPortalSat.Pendiente => "En cola",
        EstadoIntentoPortalSat.EnProceso => "En proceso",
        EstadoIntentoPortalSat.Exitoso => "Exitoso",
        _ => "Fallido"
    };

    /// <summary>Arma la tabla del ejercicio para las empresas elegidas y las tarjetas de resumen.</summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        // The TempData notice is used up here, so it shows only on the first GET after the POST.
        Aviso = TempData["Aviso"] as string;
        // Ejercicio fuera de rango: el año actual en hora de México.
        if (Anio < 2000 || Anio > 2100)
        {
            // An unbound year arrives as 0 and takes this branch. A UTC instant just after
            // midnight on 1 January can still fall in the previous year in Mexico, and that is the
            // year that gets shown.
            Anio = HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).Year;
        }
        // An unknown card key is dropped. This shows every row, and it keeps the Claves[SoloCon]
        // lookup further down from failing.
        if (SoloCon is not null && !TarjetasContabilidad.Claves.ContainsKey(SoloCon)) SoloCon = null;

        // Sin empresas marcadas, la última elegida por el contador.
        EmpresaIds = await new ServicioEmpresaPredeterminada(_db).ResolverAsync(
            UsuarioActual.Id(User), EmpresaIds, Filtrado, ct);

        var acceso = Acceso;
        var visibles = await acceso.EmpresasVisiblesAsync(ct, true);
        // The company list for the filters is every company the user can see, sorted by RFC. It is
        // not limited to the selected ones.
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();

        Filas = await _servicio.TablaAsync(EmpresaIds, Anio, ct);

        FiltrosDocumentos filtros = new FiltrosDocumentos(Ruta, Anio, EmpresaIds, SoloCon, Array.Empty<string>());
        // The cards are built from the rows before the card filter below is applied. This way
        // every card keeps its count while one card is selected.
        Tarjetas = TarjetasContabilidad.Armar(Filas, filtros.UrlSoloCon);

        if (SoloCon is not null)
        {
            Filas = Filas.Where(f => TarjetasContabilidad.Coincide(f, SoloCon)).ToList();
        }
        FiltrosResumen = filtros.Resumen(Empresas, new[] { new ChipFiltro($"Año: {Anio}", null) },
            SoloCon is null ? null : TarjetasContabilidad.Claves[SoloCon], Filtrado);
        // The "no matches" block appears only when a selected card leaves no rows. With no card
        // selected, an empty table is shown without it.
        ListaVacia = SoloCon is not null && Filas.Count == 0
            ? filtros.SinCoincidencias(TarjetasContabilidad.TextoVacio(SoloCon, Anio))
            : null;
    }

    // Filtros para rearmar las tarjetas y la tabla tras un POST.
    [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = new();
    /// <summary>Si la selección de empresas viene del formulario de filtros.</summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    /// <summary>Ejercicio mostrado; fuera de rango se usa el año actual.</summary>
    [BindProperty(SupportsGet = true)] public int Anio { get; set; }
    /// <summary>Clave de la tarjeta elegida; sin ella se muestran todas las filas.</summary>
    [BindProperty(SupportsGet = true)] public string? SoloCon { get; set; }

    /// <summary>Resumen de filtros de la barra superior.</summary>
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new FiltrosResumenModel(Array.Empty<ChipFiltro>(), "dx-filtros", 0, false, Ruta);

    /// <summary>Bloque sin filas cuando la tarjeta elegida no tiene coincidencias.</summary>
    public ListaVaciaModel? ListaVacia { get; private set; }

    /// <summary>Mensaje tras pedir al portal del SAT (TempData).</summary>
    public string? Aviso { get; private set; }

    /// <summary>Vuelve a la página con el mismo ejercicio y las mismas empresas, sin tarjeta elegida.</summary>
    private IActionResult VolverALaMismaVista()
    {
        // This repeats the year fallback from OnGetAsync, because a POST can arrive with Anio at 0
        // or out of range. The redirect therefore always carries a valid year.
        if (Anio < 2000 || Anio > 2100)
        {
            Anio = HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).Year;
        }
        // Filtrado is sent as true so the GET keeps EmpresaIds as the chosen selection. The card
        // selection is always dropped.
        return RedirectToPage(new { Filtrado = true, Anio, EmpresaIds, SoloCon = (string?)null });
    }

    /// <summary>Revisar el SAT de la empresa de la fila.</summary>
    public async Task<IActionResult> OnPostRevisarAsync(int empresaId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);

        // Unlike the detail page, no year is passed here, so the year filter is null.
        ResultadoSolicitud res = await _intentos.SolicitarAsync(
            empresaId, TipoDocumentoPortalSat.ContabilidadElectronica, ct,
            null, null, null, null, OrigenLote.Manual);
        TempData["Aviso"] = res.Mensaje;
        return VolverALaMismaVista();
    }

    /// <summary>
    /// Revisar el SAT de todas las empresas visibles para el usuario (o de todas las activas si no tiene
    /// restricción), no solo de las filtradas.
    /// </summary>
    public async Task<IActionResult> OnPostBajarTodasAsync(CancellationToken ct)
    {
        // Null means the user has no restriction, and all active companies are candidates. An
        // empty collection means the user has no companies, so nothing is requested.
        IReadOnlyCollection<int>? visibles = await Acceso.SoloEmpresasAsync(ct);
        if (visibles is not null && visibles.Count == 0)
        {
            TempData["Aviso"] = "No tienes empresas asignadas.";
            return VolverALaMismaVista();
        }

        // Today's date in Mexico time decides which two years are checked for exclusions.
        DateOnly hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));
        IReadOnlyCollection<int> candidatas = visibles ?? await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa).Select(e => e.Id).ToListAsync(ct);

        // Se omiten las empresas con la contabilidad electrónica marcada como no evaluada en el ejercicio
        // anterior y en el actual.
        Dictionary<int, List<ExclusionVigente>> exclusiones = await ExclusionesContabilidad.DeAsync(
            _db, candidatas, hoy.Year - 1, hoy.Year, ct);
        // A company is skipped only when both years have an exclusion that applies to period 13.
        // For example, in 2025 both 2024 and 2025 must apply. An exclusion in only one of the two
        // years still leaves the company in the request.
        HashSet<int> excluidas = candidatas.Where(id => Enumerable.Range(hoy.Year - 1, 2)
            .All(a => ExclusionesContabilidad.Aplicable(exclusiones, id, a, 13) is not null))
            .ToHashSet();

        ResultadoSolicitud res = await _intentos.SolicitarTodasAsync(
            TipoDocumentoPortalSat.ContabilidadElectronica, ct,
            null, null, null, candidatas.Where(id => !excluidas.Contains(id)).ToList());
        // The skipped count is added to the service message only when at least one company was
        // left out.
        TempData["Aviso"] = res.Mensaje + (excluidas.Count > 0
            ? $" Se omitieron {excluidas.Count} empresas con la contabilidad electrónica marcada como no evaluada."
            : "");
        return VolverALaMismaVista();
    }

    /// <summary>Encabezados para pintar la matriz (Ene..Dic + Ajuste).</summary>
    public static readonly string[] Encabezados =
        { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic", "Ajuste" };
}
