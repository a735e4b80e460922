/*
 * Razor page model that lists validation findings for one company and fiscal year, or payroll
 * alerts when Seccion is Nomina. A GET resolves the companies the user can see and picks one: an
 * explicit id must pass the access check, and otherwise a default is resolved. CalcularAsync then
 * normalises year and month and fills either the payroll properties or the validation cards and
 * list from the bound filters. The Revisar and Reabrir posts change a finding's review state, ask
 * for the pendings to be re-evaluated, and redirect through UrlPagina so the filters survive. The
 * Excel handler reruns CalcularAsync and exports either payroll sheets or a summary and findings
 * workbook.
 */
using System.Globalization;
using System.Security.Claims;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Core.Validaciones;
using DescargaXML.Core.Validaciones.Nomina;
using DescargaXML.Core.Dominio;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>
/// Pantalla de validaciones. Cada validación es una tarjeta con su contador de
/// hallazgos sin revisar; abrir una muestra el detalle con qué falta. Lo que se
/// marca como revisado deja de contar en el pendiente, pero sigue apareciendo: la
/// revisión es una constancia y no borra nada.
/// </summary>
public class IndexModel : PageModel
{
    /// <summary>
    /// Base path for every URL built by UrlPagina and UrlNomina.
    /// </summary>
    private const string Ruta = "/Validaciones";
    /// <summary>
    /// A bound year outside EjercicioMinimo..EjercicioMaximo is replaced by the current year in
    /// CalcularAsync.
    /// </summary>
    private const int EjercicioMinimo = 2000;
    private const int EjercicioMaximo = 2100;

    private readonly AppDbContext _db;
    private readonly ServicioValidaciones _servicio;
    private readonly ServicioValidacionesNomina _nomina;
    private readonly IAvisoPendientes _aviso;
    private readonly TimeProvider _reloj;

    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Created on first use from the current user's id and cached, so every access check in one
    /// request shares the same instance.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new(_db, UsuarioActual.Id(User));

    public IndexModel(AppDbContext db, ServicioValidaciones servicio, IAvisoPendientes aviso, TimeProvider reloj,
        ServicioValidacionesNomina nomina)
    {
        _db = db; _servicio = servicio; _aviso = aviso; _reloj = reloj; _nomina = nomina;
    }

    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    [BindProperty(SupportsGet = true)] public int? Ejercicio { get; set; }
    [BindProperty(SupportsGet = true)] public int? Mes { get; set; }
    [BindProperty(SupportsGet = true)] public LadoCfdi Lado { get; set; } = LadoCfdi.Recibida;
    [BindProperty(SupportsGet = true)] public string? Clave { get; set; }
    [BindProperty(SupportsGet = true)] public AlcanceValidacion Alcance { get; set; }
    [BindProperty(SupportsGet = true)] public bool Revisados { get; set; }

    /// <summary>
    /// Sección elegida; «Nomina» muestra las alertas de nómina en lugar de las
    /// validaciones.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? Seccion { get; set; }
    /// <summary>
    /// Case-insensitive, so a query value of "nomina" also opens the payroll section.
    /// </summary>
    public bool EsNomina => string.Equals(Seccion, SeccionNomina, StringComparison.OrdinalIgnoreCase);
    public const string SeccionNomina = "Nomina";

    /// <summary>
    /// Alertas propias de la nómina del mes elegido.
    /// </summary>
    public ResultadoValidacionesNomina? Nomina { get; private set; }
    /// <summary>
    /// CalcularAsync reads the chosen month at index Mes - 1, so this list is read as months in
    /// order starting at January.
    /// </summary>
    public IReadOnlyList<ResultadoValidacionesNomina> NominaEjercicio { get; private set; } = [];

    /// <summary>
    /// Cuántos recibos del ejercicio quedan sin leer.
    /// </summary>
    public int RecibosNoLeidosEjercicio => NominaEjercicio.Sum(m => m.RecibosNoLeidos);
    public int TotalRecibosEjercicio => NominaEjercicio.Sum(m => m.TotalRecibos);

    /// <summary>
    /// Las alertas de nómina del ejercicio, reunidas de los meses.
    /// </summary>
    public IReadOnlyList<AlertaNominaEjercicio> AlertasEjercicio { get; private set; } = [];

    /// <summary>La alerta del ejercicio que está elegida.</summary>
    public AlertaNominaEjercicio? AlertaElegidaEjercicio =>
        AlertasEjercicio.FirstOrDefault(a => a.Alerta.Clave == Clave);

    /// <summary>
    /// La alerta del ejercicio de una clave dada.
    /// </summary>
    public AlertaNominaEjercicio? AlertaEjercicio(string clave) =>
        AlertasEjercicio.FirstOrDefault(a => a.Alerta.Clave == clave);

    /// <summary>Estado de seguimiento de cada pendiente de nómina, por clave y mes.</summary>
    public IReadOnlyDictionary<(string Clave, int Mes), EstadoPendienteNomina> PendientesNomina { get; private set; } =
        new Dictionary<(string, int), EstadoPendienteNomina>();

    /// <summary>
    /// Matches Clave against the chosen month's alerts only, and is null outside the payroll
    /// section or when nothing matches.
    /// </summary>
    public ResultadoAlertaNominaVista? AlertaElegida =>
        Nomina?.Alertas.FirstOrDefault(a => a.Alerta.Clave == Clave);

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public Empresa? Empresa { get; private set; }
    public IReadOnlyList<TarjetaValidacion> Tarjetas { get; private set; } = [];
    public ResultadoValidacion? Seleccionada { get; private set; }
    public IReadOnlyList<ResultadoValidacion> Resultados { get; private set; } = [];
    /// <summary>
    /// Findings of the selected validation after the side, month or year scope, and review-state
    /// filters.
    /// </summary>
    public IReadOnlyList<HallazgoConRevision> Lista { get; private set; } = [];
    public string? Aviso { get; private set; }

    /// <summary>
    /// Lo que queda sin revisar de un lado, en todo el ejercicio.
    /// </summary>
    public int SinRevisarEjercicio(LadoCfdi lado) =>
        Resultados.Where(r => r.Validacion.Aplica(lado))
            .Sum(r => r.Hallazgos.Count(h => h.Hallazgo.Lado == lado && h.Revision is null));

    /// <summary>
    /// Today's date from VentanaPendientes.HoyMexico on the injected clock, used for the year and
    /// month defaults and the export labels.
    /// </summary>
    private DateOnly Hoy => VentanaPendientes.HoyMexico(_reloj);

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Confirmation text stored by a post handler just before its redirect.
        Aviso = TempData["Aviso"] as string;

        var accesibles = await Acceso.EmpresasVisiblesAsync(ct);
        Empresas = accesibles.OrderBy(e => e.Rfc).ToList();
        // An explicit company id must pass the access check; otherwise the first non-zero id from
        // the default resolver is used, and none leaves EmpresaId null.
        if (EmpresaId is int eid) await Acceso.ExigirAsync(eid, ct);
        else EmpresaId = (await new ServicioEmpresaPredeterminada(_db).ResolverAsync(UsuarioActual.Id(User), [], false, ct)).FirstOrDefault(i => i != 0) is { } p && p != 0 ? p : null;
        if (EmpresaId is null) return;
        // The company must also be among the visible ones; otherwise the page renders with no
        // data.
        Empresa = Empresas.FirstOrDefault(e => e.Id == EmpresaId);
        if (Empresa is null) return;

        await CalcularAsync(Empresa.Id, ct);
    }

    private async Task CalcularAsync(int empresaId, CancellationToken ct)
    {
        // For example, Ejercicio=1999 falls back to the current year.
        if (Ejercicio is null or < EjercicioMinimo or > EjercicioMaximo) Ejercicio = Hoy.Year;
        // A missing or invalid month becomes the current month for the current year and December
        // for any other year, so viewing 2023 gives Mes=12.
        if (Mes is null or < 1 or > 12) Mes = Ejercicio == Hoy.Year ? Hoy.Month : 12;

        if (EsNomina)
        {
            NominaEjercicio = await _nomina.EvaluarEjercicioAsync(empresaId, Ejercicio!.Value, ct);
            Nomina = NominaEjercicio[Mes!.Value - 1];
            // Regroups the monthly alerts into one entry per alert across the year.
            AlertasEjercicio = AlertaNominaEjercicio.DeLosMeses(NominaEjercicio);
            PendientesNomina = await PendientesDeNominaAsync(empresaId, Ejercicio!.Value, ct);
            return;
        }

        // The validation path evaluates the whole year; the month only filters afterwards.
        Resultados = await _servicio.EvaluarAsync(empresaId, Ejercicio!.Value, ct);

        // Each card counts unreviewed findings of the chosen side in the month, unreviewed in the
        // year, and reviewed in the year; with 5 findings, 2 reviewed and 1 unreviewed in March,
        // Mes=3 gives (1, 3, 2).
        Tarjetas = Resultados
            .Where(r => r.Validacion.Aplica(Lado))
            .Select(r =>
            {
                var hallazgos = r.Hallazgos.Where(h => h.Hallazgo.Lado == Lado).ToList();
                var sinRevisar = hallazgos.Where(h => h.Revision is null).ToList();
                return new TarjetaValidacion(r.Validacion, r.SinConstancia,
                    sinRevisar.Count(h => h.Hallazgo.FechaFlujo.Month == Mes),
                    sinRevisar.Count,
                    hallazgos.Count - sinRevisar.Count);
            })
            .ToList();

        // The selection needs both the key and applicability to the current side, so a key from
        // the other side selects nothing.
        Seleccionada = Resultados.FirstOrDefault(r => r.Validacion.Clave == Clave && r.Validacion.Aplica(Lado));
        if (Seleccionada is not null) Lista = FiltrarHallazgos([Seleccionada]).Select(x => x.Hallazgo).ToList();
    }

    private IReadOnlyList<(ResultadoValidacion Resultado, HallazgoConRevision Hallazgo)> FiltrarHallazgos(
        IEnumerable<ResultadoValidacion> resultados, bool todoElEjercicio = false)
    {
        return resultados
            .SelectMany(r => r.Hallazgos.Select(h => (r, h)))
            .Where(x => x.h.Hallazgo.Lado == Lado)
            .Where(x => todoElEjercicio || Alcance == AlcanceValidacion.Ejercicio
                                   || x.h.Hallazgo.FechaFlujo.Month == Mes)
            .Where(x => Revisados ? x.h.Revision is not null : x.h.Revision is null)
            .ToList();
    }

    public async Task<IActionResult> OnPostRevisarAsync(int empresaId, string clave, int cfdiId, string? comentario, CancellationToken ct)
    {
        // The access check comes before any change, so a company outside the user's reach never
        // reaches the service.
        await Acceso.ExigirAsync(empresaId, ct);

        // An anonymous identity is recorded with an empty user name; a false result is answered
        // with 404.
        var revisado = await _servicio.RevisarAsync(empresaId, clave, cfdiId, User.Identity?.Name ?? "",
                           comentario, _reloj.GetUtcNow().UtcDateTime, ct);
        if (!revisado) return NotFound();

        // Re-evaluates the company's validation pendings so the counters reflect the new review.
        _aviso.Reevaluar([empresaId], FuentePendientes.Validaciones);
        TempData["Aviso"] = "Hallazgo marcado como revisado.";
        // Builds the target from the posted company and key plus the other bound filters, so the
        // user returns to the same view.
        return Redirect(UrlPagina(empresaId, clave));
    }

    public async Task<IActionResult> OnPostReabrirAsync(int empresaId, string clave, int cfdiId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);

        // The CFDI must belong to the company before it is reopened; otherwise 404.
        var existe = await _db.Cfdis.AnyAsync(c => c.Id == cfdiId && c.EmpresaId == empresaId, ct);
        if (!existe) return NotFound();

        await _servicio.ReabrirAsync(empresaId, clave, cfdiId, ct);

        _aviso.Reevaluar([empresaId], FuentePendientes.Validaciones);
        TempData["Aviso"] = "Hallazgo reabierto.";
        return Redirect(UrlPagina(empresaId, clave));
    }

    /// <summary>Excel de la consulta: la validación elegida, o toda si es «Todas».</summary>
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (EmpresaId is not int empresaId) return NotFound();
        await Acceso.ExigirAsync(empresaId, ct);

        // Loads the company directly, since the access check above already covers it.
        Empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
        if (Empresa is null) return NotFound();

        // Same calculation as the page, so the export follows the same bound filters.
        await CalcularAsync(empresaId, ct);

        // La nómina tiene sus propias alertas: no hay hallazgos que recorrer.
        if (EsNomina) return ArchivoNomina();

        // With a key, only the selected validation is exported, or nothing when it does not apply
        // to the side; without one, every validation for the side.
        var aExportar = !string.IsNullOrEmpty(Clave)
            ? (Seleccionada is null ? [] : new List<ResultadoValidacion> { Seleccionada })
            : Resultados.Where(r => r.Validacion.Aplica(Lado)).ToList();
        var filas = FiltrarHallazgos(aExportar, todoElEjercicio: true)
            .Select(x => (x.Resultado.Validacion.Nombre, x.Hallazgo))
            .ToList();

        // Describes the query on each sheet so the file states which filters produced it.
        string[] partes = [
            $"{Empresa.RazonSocial} (RFC {Empresa.Rfc})",
            $"Ejercicio {Ejercicio ?? Hoy.Year} completo",
            Lado == LadoCfdi.Emitida ? "Emitidas" : "Recibidas",
            !string.IsNullOrEmpty(Clave) ? Seleccionada?.Validacion.Nombre ?? Clave : "Todas las validaciones",
            Revisados ? "Revisados" : "Sin revisar",
            "Generado " + HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-MX"))
        ];
        var filtros = string.Join(" · ", partes);

        // Dos hojas: el resumen de tarjetas y el detalle de hallazgos, ambas con los
        // filtros de la consulta.
        (string Hoja, TablaPdf Datos)[] hojas = [
            ("Resumen", ExportacionValidaciones.Resumen(Tarjetas, "Resumen de validaciones", filtros)),
            ("Hallazgos", ExportacionValidaciones.Hallazgos(filas, $"Hallazgos ({filas.Count})", filtros))
        ];
        return File(GeneradorExcelReporte.GenerarHojas(hojas),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"validaciones-{Empresa.Rfc}-{Ejercicio ?? Hoy.Year}.xlsx");
    }

    /// <summary>
    /// The payroll URL keeps the chosen alert key; the Excel handler is selected by the extra
    /// handler parameter.
    /// </summary>
    public string UrlExcel() =>
        (EsNomina ? UrlNomina(Clave) : UrlPagina()) + "&handler=Excel";

    /// <summary>
    /// An explicit scope overrides the bound one, and the key is escaped and left out when empty.
    /// </summary>
    public string UrlNomina(string? clave = null, AlcanceValidacion? alcance = null) =>
        $"{Ruta}?EmpresaId={EmpresaId}&Ejercicio={Ejercicio}&Mes={Mes}&Seccion={SeccionNomina}" +
        $"&Alcance={alcance ?? Alcance}" +
        (string.IsNullOrEmpty(clave) ? "" : $"&Clave={Uri.EscapeDataString(clave)}");

    /// <summary>
    /// Called only after OnGetExcelAsync has set Empresa, which the null-forgiving access relies
    /// on; a null key asks the exporter for all alerts.
    /// </summary>
    private IActionResult ArchivoNomina()
    {
        var ci = CultureInfo.GetCultureInfo("es-MX");
        string[] partes =
        [
            $"{Empresa!.RazonSocial} (RFC {Empresa.Rfc})",
            $"Ejercicio {Ejercicio ?? Hoy.Year} completo",
            "Nóminas emitidas",
            !string.IsNullOrEmpty(Clave) ? AlertaElegida?.Alerta.Nombre ?? Clave : "Todas las alertas",
            "Generado " + HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).ToString("dd/MM/yyyy HH:mm", ci)
        ];
        var hojas = ExportacionValidaciones.Nomina(NominaEjercicio, string.IsNullOrEmpty(Clave) ? null : Clave, string.Join(" · ", partes));
        return File(GeneradorExcelReporte.GenerarHojas(hojas),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"validaciones-nomina-{Empresa.Rfc}-{Ejercicio ?? Hoy.Year}.xlsx");
    }

    private async Task<IReadOnlyDictionary<(string Clave, int Mes), EstadoPendienteNomina>> PendientesDeNominaAsync(
        int empresaId, int anio, CancellationToken ct)
    {
        // Closed pendings are left out, so they show no follow-up status.
        var rows = await _db.Pendientes.AsNoTracking()
            .Where(p => p.EmpresaId == empresaId && p.Tipo == TipoPendiente.NominaConAlertas
                && p.Ejercicio == anio && p.Estado != EstadoPendiente.Cerrado)
            .Select(p => new { p.Clave, p.Estado, p.ResueltoPorUsuarioId, p.ResueltoUtc })
            .ToListAsync(ct);
        // Distinct resolver ids, so the user names load in a single query.
        var ids = rows.Where(f => f.ResueltoPorUsuarioId is not null)
            .Select(f => f.ResueltoPorUsuarioId!.Value).Distinct().ToList();
        var nombres = await _db.Usuarios.AsNoTracking()
            .Where(u => ids.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.NombreUsuario, ct);

        var resultado = new Dictionary<(string, int), EstadoPendienteNomina>();
        // Tries every catalog alert for each of the 12 months; only matches are stored, so a
        // missing key means no open or resolved pending.
        for (var mes = 1; mes <= 12; mes++)
            foreach (var alerta in CatalogoAlertasNomina.Todas)
            {
                // Pending keys are matched by the prefix "Nomina-{alert}-{year}-{month}-". For
                // alert X in March 2024 that is "Nomina-X-2024-03-". The trailing dash stops the
                // month segment running into more digits. Several rows can share one prefix; an open row
                // (Abierto) wins over the rest.
                var clave = $"Nomina-{alerta.Clave}-{anio:D4}-{mes:D2}-";
                var f = rows.Where(x => x.Clave.StartsWith(clave, StringComparison.Ordinal))
                    .OrderBy(x => x.Estado == EstadoPendiente.Abierto ? 0 : 1).FirstOrDefault();
                if (f is not null)
                    resultado[(alerta.Clave, mes)] = new EstadoPendienteNomina(f.Estado,
                        f.ResueltoPorUsuarioId is int uid && nombres.TryGetValue(uid, out var n) ? n : null,
                        f.ResueltoUtc);
            }
        return resultado;
    }

    /// <summary>
    /// Each argument overrides the matching bound filter; a null key becomes an empty Clave, and
    /// Revisados is always written as true or false.
    /// </summary>
    public string UrlPagina(int? empresaId = null, string? clave = null, AlcanceValidacion? alcance = null,
        bool? revisados = null, LadoCfdi? lado = null)
        => $"{Ruta}?EmpresaId={empresaId ?? EmpresaId}&Ejercicio={Ejercicio}&Mes={Mes}" +
           $"&Lado={lado ?? Lado}&Clave={Uri.EscapeDataString(clave ?? Clave ?? "")}" +
           $"&Alcance={alcance ?? Alcance}&Revisados={((revisados ?? Revisados) ? "true" : "false")}";
}
