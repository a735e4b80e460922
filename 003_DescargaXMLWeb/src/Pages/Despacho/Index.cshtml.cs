/*
 * Builds the Razor page model for the dispatch board of pending items, on top of
 * PaginaPendientesModel. OnGetAsync resolves the user's companies and narrows them by the
 * EmpresaIds selection. It loads candidates and, for roles that see them, open installation
 * notices, then fills the data of exactly one view (summary, list, columns, calendar or hours)
 * before the shared Componer step. The hours view carries its own period, person and team filters
 * in the query string, and ComponerHoras turns its report into cards and removable chips. Other
 * handlers export that report to Excel and request a refresh, redirecting back with the same
 * filters.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Despacho;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Despacho;

public class IndexModel : PaginaPendientesModel
{
    /// <summary>
    /// Accepted values for Vista; NormalizarVista falls back to "resumen" for anything else, so a
    /// new view needs an entry here and a case in OnGetAsync.
    /// </summary>
    private static readonly string[] Vistas = ["resumen", "lista", "columnas", "calendario", "horas"];
    private readonly ServicioActualizacionPendientes _actualizacion;
    private readonly AppDbContext _db;
    private readonly ReporteHoras _reporteHoras;

    public IndexModel(ConsultaPendientes consulta, ServicioPendientes servicio, ServicioManuales manuales,
        ServicioHoras horas, ServicioActualizacionPendientes actualizacion, IEmpresasDelUsuario mias,
        AppDbContext db, ReporteHoras reporteHoras, TimeProvider reloj, DetallePendientesLista detalleLista)
        : base(consulta, servicio, manuales, horas, mias, reloj, detalleLista)
    {
        _actualizacion = actualizacion;
        _db = db;
        _reporteHoras = reporteHoras;
    }

    [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = [];

    /// <summary>Tarjetas del resumen "Horas".</summary>
    public IReadOnlyList<TarjetaResumen> TarjetasHoras { get; private set; } = [];

    /// <summary>Chips de filtros del resumen "Horas".</summary>
    public FiltrosResumenModel FiltrosHoras { get; private set; } =
        new([], "dx-filtros-horas", 0, false, "/Despacho?Vista=horas");

    /// <summary>Enlace al Excel del resumen "Horas".</summary>
    public string UrlExcelHoras { get; private set; } = "/Despacho?handler=ExcelHoras";

    public string VistaActual { get; private set; } = "resumen";

    // Filtros del resumen "Horas".
    [BindProperty(SupportsGet = true)] public string? HorasDesde { get; set; }
    [BindProperty(SupportsGet = true)] public string? HorasHasta { get; set; }
    [BindProperty(SupportsGet = true)] public int? HorasUsuario { get; set; }
    [BindProperty(SupportsGet = true)] public int? HorasEquipo { get; set; }

    /// <summary>Resultado de la vista "Horas" (null si no es esa vista).</summary>
    public ResultadoHoras? ReporteHorasVista { get; private set; }

    /// <summary>Equipos del filtro (de los candidatos del horizonte), sin repetir.</summary>
    public IReadOnlyList<(int Id, string Nombre)> EquiposHoras =>
        Candidatos.Where(c => c.EquipoId.HasValue && !string.IsNullOrEmpty(c.Equipo))
            .Select(c => (Id: c.EquipoId!.Value, Nombre: c.Equipo!)).Distinct()
            .OrderBy(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Crear resolves the text dates against Hoy, and the record `with` then overlays person and
    /// team, so the page and the Excel handler build the same filter.
    /// </summary>
    private FiltroHoras ArmarFiltroHoras() =>
        FiltroHoras.Crear(HorasDesde, HorasHasta, Hoy) with { UsuarioId = HorasUsuario, EquipoId = HorasEquipo };

    /// <summary>Tarjetas + chips del resumen "Horas" (lo que dice el reporte).</summary>
    private void ComponerHoras(ResultadoHoras r)
    {
        TarjetasHoras = TarjetasDespacho.Horas(r);
        string baseUrl = "/Despacho?" + ConsultaEnlace(EmpresaIds) + "&Vista=horas";
        // Links always carry the period as resolved by the report, not the raw text, and keep
        // person or team only when asked; each chip links without its own filter, so following it
        // removes it. With person 7 and team 3, the person chip's link keeps only HorasEquipo=3.
        string Enlace(bool usuario, bool equipo)
        {
            string u = $"{baseUrl}&HorasDesde={r.Filtro.Desde:yyyy-MM-dd}&HorasHasta={r.Filtro.Hasta:yyyy-MM-dd}";
            if (usuario && HorasUsuario is int ui) u += $"&HorasUsuario={ui}";
            if (equipo && HorasEquipo is int ei) u += $"&HorasEquipo={ei}";
            return u;
        }
        // The period chip has a null link, so it cannot be removed; this is why Activos below is
        // chips.Count - 1, counting only person and team chips (0 to 2).
        var chips = new List<ChipFiltro>
        {
            new($"Periodo: {r.Filtro.Desde:yyyy-MM-dd} – {r.Filtro.Hasta:yyyy-MM-dd}", null)
        };
        // A person id not among Candidatos still shows as "#" plus the id, e.g. "#42".
        if (HorasUsuario is int uid)
            chips.Add(new ChipFiltro(
                "Persona: " + (Candidatos.FirstOrDefault(c => c.Id == uid)?.Nombre ?? "#" + uid), Enlace(false, true)));
        if (HorasEquipo is int eid)
            chips.Add(new ChipFiltro(
                "Equipo: " + (EquiposHoras.Where(e => e.Id == eid).Select(e => e.Nombre).FirstOrDefault() ?? "#" + eid),
                Enlace(true, false)));
        // Enlace(false, false) is the clear link: it keeps only the resolved period.
        FiltrosHoras = new FiltrosResumenModel(chips, "dx-filtros-horas", chips.Count - 1, false, Enlace(false, false));
        // Carries every active hours filter so OnGetExcelHorasAsync rebuilds the same FiltroHoras
        // from the query.
        UrlExcelHoras = Enlace(true, true) + "&handler=ExcelHoras";
    }

    /// <summary>Empty state de la vista "Horas".</summary>
    private void VaciaHoras(ResultadoHoras r)
    {
        // Must run after ComponerHoras, because it reads FiltrosHoras.Activos and UrlLimpiar. When
        // there are rows, it clears any ListaVacia that Componer set.
        if (r.Detalle.Count > 0) { ListaVacia = null; return; }
        // With a person or team filter active, suggest removing it; otherwise only the period is
        // narrowing, so point to the list view.
        ListaVacia = FiltrosHoras.Activos > 0
            ? new ListaVaciaModel("Ninguna captura coincide con estos filtros",
                "Quita algún filtro o amplía el periodo.", "Quitar filtros", FiltrosHoras.UrlLimpiar)
            : new ListaVaciaModel("No hay horas capturadas en estas fechas",
                "Cambia el periodo en Más filtros o captura horas desde Atender.", "Ver la lista",
                "/Despacho?" + ConsultaEnlace(EmpresaIds) + "&Vista=lista");
    }
    public IReadOnlyList<FilaTablero> Filas { get; private set; } = [];
    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];

    protected override string VistaMostrada => VistaActual;

    /// <summary>Pendientes de instalación abiertos del alcance (solo si el rol los ve).</summary>
    public IReadOnlyList<AvisoInstalacion> Instalacion { get; private set; } = [];

    /// <summary>Si hay una actualización en marcha para las empresas del usuario.</summary>
    public bool EnCurso { get; private set; }

    public override IReadOnlyList<Empresa> EmpresasParaNuevo => Empresas;

    /// <summary>El texto del filtro para pasárselo al "Excel" como un enlace.</summary>
    public string ConsultaFiltros
    {
        get
        {
            // Query text from the base filter: Desde and Hasta always, one Tipos= per selected
            // type, Severidad and an escaped Responsable only when set, and Alcance last. Two
            // types and no severity give "Desde=…&Hasta=…&Tipos=…&Tipos=…&Alcance=…".
            const string amp = "&";
            IEnumerable<string> tipos = Tipos.Select(t => $"Tipos={t}");
            IEnumerable<string> sev = Severidad is { } s ? [$"Severidad={s}"] : [];
            IEnumerable<string> resp = string.IsNullOrEmpty(Responsable)
                ? []
                : [$"Responsable={Uri.EscapeDataString(Responsable)}"];
            return string.Join(amp, new[] { "Desde=" + Filtro.DesdeTexto, "Hasta=" + Filtro.HastaTexto }
                .Concat(tipos).Concat(sev).Concat(resp).Append("Alcance=" + AlcanceActual));
        }
    }

    protected override string RutaPagina => "/Despacho";
    protected override IReadOnlyList<int> EmpresasElegidas => EmpresaIds;

    protected override async Task<IReadOnlyList<int>> EmpresasPermitidasAsync(CancellationToken ct) =>
        await MisEmpresasAsync(ct);

    /// <summary>
    /// Starts from the base filter route values and adds the company selection, so redirects after
    /// a POST land on the same screen.
    /// </summary>
    protected override object RutaVolver()
    {
        var ruta = RutaFiltros();
        ruta["EmpresaIds"] = EmpresaIds;
        // El resumen "Horas" tiene sus propios filtros en la URL: conservarlos al volver.
        ruta["HorasDesde"] = HorasDesde;
        ruta["HorasHasta"] = HorasHasta;
        ruta["HorasUsuario"] = HorasUsuario;
        ruta["HorasEquipo"] = HorasEquipo;
        return ruta;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Notice left by OnPostActualizarAsync before its redirect.
        Aviso = TempData["Aviso"] as string;
        ArmarFiltro();
        // Normalized before anything branches on it; unknown values become "resumen".
        VistaActual = NormalizarVista(Vista, Vistas, "resumen");
        IReadOnlyList<int> mias = await MisEmpresasAsync(ct);
        Empresas = await CargarEmpresasAsync(mias, ct);
        // Sin elegir empresas se muestran todas las del grupo, como la pantalla de referencia.
        var ids = EmpresaIds.Count > 0 ? mias.Intersect(EmpresaIds).ToList() : mias.ToList();
        // Refresh state is checked over all of the user's companies, not the narrowed ids.
        EnCurso = _actualizacion.EnCurso(mias);
        // Candidates come from all of the user's companies; they feed the person chip names and
        // EquiposHoras.
        Candidatos = await Consulta.CandidatosAsync(mias, ct);
        // Only an active user with a readable id gets a role; a missing or inactive user yields
        // null and no installation notices are loaded.
        if (UsuarioActual.Id(User) is int uid
            && await _db.Usuarios.AsNoTracking().Where(u => u.Id == uid && u.Activo).Select(u => (RolUsuario?)u.Rol).FirstOrDefaultAsync(ct) is RolUsuario rol
            && ConsultaPendientesInstalacion.Ve(rol))
        {
            Instalacion = await ConsultaPendientesInstalacion.AbiertosAsync(_db, rol, ct);
        }
        bool hay;
        // The hours view does not use the pending figures, so their query is skipped.
        if (VistaActual != "horas")
            Cifras = await Consulta.CifrasAsync(ids, Filtro, Hoy, ct);
        switch (VistaActual)
        {
            case "lista":
                await CargarVistaListaAsync(ids, ct);
                hay = Pendientes.Count > 0;
                break;
            case "columnas":
                Columnas = await Consulta.ColumnasAsync(ids, Filtro, Hoy, ct);
                hay = Columnas.Sum(c => c.Total) > 0;
                break;
            case "calendario":
                await CargarCalendarioAsync(ids, ct);
                hay = true; // siempre hay cuadrícula, aunque sea la foto de hoy sin vencimientos
                break;
            case "horas":
                ReporteHorasVista = await _reporteHoras.CalcularAsync(ids, ArmarFiltroHoras(), ct);
                ComponerHoras(ReporteHorasVista);
                // Emptiness of the hours view depends only on the report's detail rows.
                hay = ReporteHorasVista.Detalle.Count > 0;
                break;
            default:
                Filas = await Consulta.TableroAsync(ids, Filtro, Hoy, ct);
                hay = Filas.Count > 0;
                break;
        }
        // Componer receives hay to shape the shared state; for the hours view VaciaHoras then
        // replaces the empty state with its own.
        Componer(EmpresaIds, hay);
        if (VistaActual == "horas")
            VaciaHoras(ReporteHorasVista!);
    }

    /// <summary>
    /// Copies only Id, Rfc and RazonSocial, ordered by name and then RFC.
    /// </summary>
    private async Task<IReadOnlyList<Empresa>> CargarEmpresasAsync(IReadOnlyList<int> mias, CancellationToken ct) =>
        await _db.Empresas.AsNoTracking()
            .Where(e => mias.Contains(e.Id)).OrderBy(e => e.RazonSocial).ThenBy(e => e.Rfc)
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial })
            .ToListAsync(ct);

    /// <summary>
    /// Loads the same companies and candidates as OnGetAsync and fixes the view to "lista" for the
    /// export.
    /// </summary>
    protected override async Task<IReadOnlyList<int>?> IdsExportacionAsync(CancellationToken ct)
    {
        IReadOnlyList<int> mias = await MisEmpresasAsync(ct);
        Empresas = await CargarEmpresasAsync(mias, ct);
        Candidatos = await Consulta.CandidatosAsync(mias, ct);
        VistaActual = "lista";
        // Ids outside the user's companies are dropped by Intersect; if every chosen id is dropped
        // the result is empty rather than all companies.
        return EmpresaIds.Count > 0 ? mias.Intersect(EmpresaIds).ToList() : mias.ToList();
    }

    public async Task<IActionResult> OnGetExcelHorasAsync(CancellationToken ct)
    {
        IReadOnlyList<int> mias = await MisEmpresasAsync(ct);
        // Same company narrowing as OnGetAsync, so the file matches what the hours view showed.
        var ids = EmpresaIds.Count > 0 ? mias.Intersect(EmpresaIds).ToList() : mias.ToList();
        FiltroHoras filtro = ArmarFiltroHoras();
        ResultadoHoras r = await _reporteHoras.CalcularAsync(ids, filtro, ct);
        // The file name uses the resolved period from the filter, not the raw query text.
        return File(GeneradorExcelHoras.Generar(r),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"horas-{filtro.Desde:yyyy-MM-dd}-{filtro.Hasta:yyyy-MM-dd}.xlsx");
    }

    public async Task<IActionResult> OnPostActualizarAsync(CancellationToken ct)
    {
        IReadOnlyList<int> mias = await MisEmpresasAsync(ct);
        // The request covers all of the user's companies; its message goes through TempData and is
        // read once by OnGetAsync after the redirect.
        TempData["Aviso"] = _actualizacion.Solicitar(mias).Mensaje;
        return RedirectToPage(RutaVolver());
    }
}
