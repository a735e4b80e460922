/*
 * Razor page model that shows one company's SAT viewer data for a fiscal year. A GET resolves the
 * company from the query or from the user's default, checks access, then loads the year list, the
 * last query status, invoice summaries for received and issued documents, and payroll data, and
 * builds the summary cards for the active tab. The POST handlers queue portal queries for one
 * company or for all visible companies, put the resulting message in TempData, and redirect back
 * with the same filters. The other GET handlers export an Excel workbook or stream the stored
 * payroll PDF, each after the same access check.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.VisorSat;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Web.Pages.Shared;
using ResultadoSolicitud = DescargaXML.Core.PortalSat.ResultadoSolicitud;

namespace DescargaXML.Web.Pages.VisorSat;

public class IndexModel : PageModel
{
    /// <summary>
    /// Fixed column order for ArmarTabla; any type code not listed here is placed after these, in
    /// ordinal order.
    /// </summary>
    private static readonly string[] OrdenTipos = ["I", "E", "P"];

    private readonly AppDbContext _db;
    private readonly Core.VisorSat.ServicioVisorSat _servicio;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly TimeProvider _reloj;
    private readonly DocumentosAlmacen _documentos;

    private AccesoEmpresas? _acceso;

    public IndexModel(AppDbContext db, Core.VisorSat.ServicioVisorSat servicio, ServicioIntentosPortalSat intentos, TimeProvider reloj,
        DocumentosAlmacen? documentos = null)
    {
        _db = db;
        _servicio = servicio;
        _intentos = intentos;
        _reloj = reloj;
        // When no store is injected, a store built from the same context is used; only the PDF
        // handler reads through it.
        _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    /// <summary>
    /// Built lazily once per page instance for the current user id and shared by every handler.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// The redirects set this to true, so a missing EmpresaId then means no company is chosen
    /// instead of falling back to the user's default.
    /// </summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    /// <summary>
    /// Values outside 2000–2100, including the unbound 0, are replaced in OnGetAsync.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Ejercicio { get; set; }
    [BindProperty(SupportsGet = true)] public string Pestana { get; set; } = "facturas";

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public IReadOnlyList<int> Ejercicios { get; private set; } = [];
    public IReadOnlyList<TablaSentidoVisor> Tablas { get; private set; } = [];
    public IReadOnlyList<MesNominaVista> NominaMeses { get; private set; } = [];
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];
    public FiltrosResumenModel FiltrosResumen { get; private set; } = new([], "dx-filtros", 0, false, "/VisorSat");
    public Empresa? Empresa { get; private set; }

    public EstadoVisor? Estado { get; private set; }

    public bool EsNomina => string.Equals(Pestana, "nomina", StringComparison.OrdinalIgnoreCase);
    public VisorNominaAnual? NominaAnual { get; private set; }

    public string? Aviso { get; private set; }

    public static string[] NombresMes => MesesEspanol.Abreviados;

    public static string NombreMes(int mes) => MesesEspanol.Abreviado(mes);

    /// <summary>
    /// Unknown codes are shown as they are.
    /// </summary>
    public static string NombreTipo(string tipo) => tipo switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        _ => tipo
    };

    /// <summary>
    /// Today's date in Mexico time, taken from the injected clock; it feeds the year list, the
    /// payroll months and the Excel export.
    /// </summary>
    private DateOnly HoyMexico => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// An explicit company id takes priority but must pass ExigirAsync; otherwise the
    /// default-company service is asked with no candidates, unless the request is filtered.
    /// </summary>
    private async Task<int?> ResolverEmpresaAsync(CancellationToken ct)
    {
        if (EmpresaId is { } pedida)
        {
            await Acceso.ExigirAsync(pedida, ct);
            return pedida;
        }
        if (Filtrado) return null;

        List<int> ordenadas = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), Array.Empty<int>(), false, ct);
        // Zero ids are skipped, so [0, 7] yields 7, and a result of 0 means no company.
        int predeterminada = ordenadas.FirstOrDefault(i => i != 0);
        return predeterminada != 0 ? predeterminada : null;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Message left by a POST handler before its redirect.
        Aviso = TempData["Aviso"] as string;

        List<Empresa> mias = await Acceso.EmpresasVisiblesAsync(ct, false);
        Empresas = mias.OrderBy(e => e.Rfc).ToList();

        int? empresaId = await ResolverEmpresaAsync(ct);
        if (empresaId is null) return;

        Empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial, Activa = e.Activa })
            .FirstOrDefaultAsync(ct);
        // The resolved id may not match any row, and in that case only the company list is shown.
        if (Empresa is null) return;
        // Stores the resolved id so the rendered links and forms carry it.
        EmpresaId = Empresa.Id;

        IReadOnlyList<int> ejercicios = await _servicio.EjerciciosAsync(Empresa.Id, ct);
        int hoy = HoyMexico.Year;
        // The current year is always listed even without data; for example, [2022, 2023] with
        // today in 2024 gives [2024, 2023, 2022].
        Ejercicios = ejercicios.Append(hoy).Distinct().OrderByDescending(x => x).ToList();
        // The fallback takes the first element in the order the service returned, not the first
        // element of the sorted list, or the current year when there are none.
        if (Ejercicio is < 2000 or > 2100) Ejercicio = ejercicios.Count > 0 ? ejercicios[0] : hoy;

        Estado = await _servicio.EstadoAsync(Empresa.Id, Ejercicio, ct);

        var tablas = new List<TablaSentidoVisor>();
        // Received before issued; each direction runs its summary query and its detail query one
        // after the other on the same context.
        foreach (SentidoVisor sentido in new[] { SentidoVisor.Recibidas, SentidoVisor.Emitidas })
        {
            IReadOnlyList<ResumenFacturasMes> resumen = await _servicio.ResumenAsync(Empresa.Id, Ejercicio, sentido, ct);
            IReadOnlyList<VisorFactura> desglose = await _servicio.DesgloseAsync(Empresa.Id, Ejercicio, sentido, ct);
            tablas.Add(ArmarTabla(sentido, resumen, desglose));
        }

        Tablas = tablas;
        NominaAnual = await _servicio.NominaAnualAsync(Empresa.Id, Ejercicio, ct);
        NominaMeses = await _servicio.NominaMesesAsync(Empresa.Id, Ejercicio, HoyMexico, ct);
        // The payroll tab gets cards only when payroll data exists and applies; every other tab
        // gets invoice cards built from both tables.
        Tarjetas = EsNomina
            ? (NominaAnual is null || NominaAnual.NoAplica
                ? Array.Empty<TarjetaResumen>()
                : DescargaXML.Web.Pages.DocumentosPortal.TarjetasVisor.Nomina(NominaAnual))
            : DescargaXML.Web.Pages.DocumentosPortal.TarjetasVisor.Facturas(Tablas);
        FiltrosResumen = new FiltrosResumenModel(
            [new ChipFiltro("Empresa: " + Empresa.Rfc, null), new ChipFiltro($"Ejercicio: {Ejercicio}", null)],
            "dx-filtros", 0, false, "/VisorSat");
    }

    /// <summary>
    /// Pivots the flat month-by-type summary rows into one row per month, keyed by type, plus one
    /// totals entry per type.
    /// </summary>
    public static TablaSentidoVisor ArmarTabla(SentidoVisor sentido, IReadOnlyList<ResumenFacturasMes> resumen,
        IReadOnlyList<VisorFactura> desglose)
    {
        // Tipos presentes, en el orden fijo I/E/P; los demás (no deberían aparecer) al final ordenados.
        List<string> tipos = resumen.Select(r => r.TipoComprobante).Distinct()
            .OrderBy(t => { int i = Array.IndexOf(OrdenTipos, t); return i >= 0 ? i : int.MaxValue; }).ThenBy(t => t, StringComparer.Ordinal)
            .ToList();

        // Only months that have rows appear, in ascending order; each month can hold at most one
        // row per type, because ToDictionary throws on a duplicate key.
        var filas = resumen.GroupBy(r => r.Mes).OrderBy(g => g.Key)
            .Select(g => new FilaMesVisor(g.Key, g.ToDictionary(x => x.TipoComprobante)))
            .ToList();

        var totales = tipos.ToDictionary(t => t, t =>
        {
            var celdas = resumen.Where(r => r.TipoComprobante == t).ToList();
            return new ResumenFacturasMes(0, t,
                celdas.Sum(x => x.Vigentes), celdas.Sum(x => x.Canceladas),
                celdas.Sum(x => x.SubTotal), celdas.Sum(x => x.Total),
                celdas.Sum(x => x.TrasIva), celdas.Sum(x => x.RetIva), celdas.Sum(x => x.RetIsr));
        });

        return new TablaSentidoVisor(sentido, tipos, filas, totales, desglose);
    }

    /// Cómo describir el último intento para el banner: null si no hay nada que contar,
    /// y la bandera señala si conviene resaltarlo.
    public (string Mensaje, bool EsError)? EstadoConsulta()
    {
        // The checks run in order: no state loaded, never queried, failed (with a default text
        // when the message is blank), then pending with a message; any other case, such as a
        // success, shows no banner.
        if (Estado is null) return null;
        if (Estado.UltimoEstado is null && Estado.ConsultadoUtc is null)
            return ("Sin consultas todavía", false);
        if (Estado.UltimoEstado == EstadoIntentoPortalSat.Fallido)
            return (string.IsNullOrWhiteSpace(Estado.UltimoMensaje) ? "La última consulta falló." : Estado.UltimoMensaje, true);
        if (Estado.UltimoEstado == EstadoIntentoPortalSat.Pendiente && !string.IsNullOrWhiteSpace(Estado.UltimoMensaje))
            return (Estado.UltimoMensaje, true);
        return null;
    }

    /// Vuelve a la misma vista conservando empresa, ejercicio y pestaña.
    private IActionResult VolverALaMismaVista(int? empresaId)
    {
        // An out-of-range year is sent as 0, so the next GET picks one.
        if (Ejercicio is < 2000 or > 2100) Ejercicio = 0; // 0: deja que el modelo elija el que corresponda
        // Filtrado = true keeps a null company from being swapped for the user's default after the
        // redirect.
        return RedirectToPage(new { Filtrado = true, EmpresaId = empresaId, Ejercicio, Pestana });
    }

    /// Solicita la consulta del visor para esa empresa.
    public async Task<IActionResult> OnPostConsultarAsync(int empresaId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        // The access check runs first, so no attempt is queued for a company the user can't see.
        ResultadoSolicitud resultado = await _intentos.SolicitarAsync(empresaId, TipoDocumentoPortalSat.VisorSat, ct);
        TempData["Aviso"] = resultado.Mensaje;
        return VolverALaMismaVista(empresaId);
    }

    public async Task<IActionResult> OnPostConsultarTodasAsync(CancellationToken ct)
    {
        // An empty collection stops here with a message; a null result is passed on unchanged to
        // SolicitarTodasAsync.
        IReadOnlyCollection<int>? visibles = await Acceso.SoloEmpresasAsync(ct);
        if (visibles is { Count: 0 })
        {
            TempData["Aviso"] = "No tienes empresas asignadas.";
            return VolverALaMismaVista(EmpresaId);
        }
        ResultadoSolicitud resultado = await _intentos.SolicitarTodasAsync(TipoDocumentoPortalSat.VisorSat, ct, null, null, null, visibles);
        TempData["Aviso"] = resultado.Mensaje;
        return VolverALaMismaVista(EmpresaId);
    }

    public async Task<IActionResult> OnGetExcelAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        string? rfc = await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstOrDefaultAsync(ct);
        // Checked after the access check; an unknown id returns 404 instead of an empty file.
        if (rfc is null) return NotFound();
        byte[] bytes = await _servicio.ExcelAsync(empresaId, ejercicio, HoyMexico, ct);
        // The download name is built from the company's RFC and the requested year.
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"VisorSat_{rfc}_{ejercicio}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        string? rfc = await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstOrDefaultAsync(ct);
        var anual = await _db.VisorNominaAnual.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.Ejercicio == ejercicio)
            .Select(x => new { x.ArchivoDetalleMensualId })
            .FirstOrDefaultAsync(ct);
        // Returns 404 when the company, the year's payroll record or its detail file id is
        // missing.
        if (rfc is null || anual is null || anual.ArchivoDetalleMensualId is null) return NotFound();
        ResultadoLectura lectura = await _documentos.LeerAsync(anual.ArchivoDetalleMensualId, ct);
        // The read result is handed to RespuestaPdf, which builds the response under this file
        // name.
        return RespuestaPdf.Para(this, new DescargaPdf($"VisorNomina_{rfc}_{ejercicio}.pdf", lectura));
    }
}
