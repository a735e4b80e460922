/*
 * Razor page that shows a company-by-period table of tax declarations for one family (DIOT,
 * monthly or annual) and year, and queues portal download requests for them. The GET handler
 * resolves the year, family and selected companies, then builds the rows, the family tabs, the
 * summary cards and the filter chips, optionally narrowing the rows to one card. The POST handlers
 * work out which periods are already due in Mexico time and which companies qualify, queue
 * requests through the attempts service, and store a message in TempData. Every POST ends with a
 * redirect back to GET, which reads that message into Aviso.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Web.Pages.DocumentosPortal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Declaraciones;

public class IndexModel(
    AppDbContext db,
    ServicioDeclaraciones servicio,
    TimeProvider reloj,
    ServicioIntentosPortalSat intentos)
    : PageModel
{
    /// <summary>
    /// Created lazily on first use and then reused for the rest of the request, so every handler
    /// checks access against the same current-user instance.
    /// </summary>
    private AccesoEmpresas? _acceso;
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(db, UsuarioActual.Id(User));

    /// <summary>
    /// Active companies that have a certificate, a private key and an encrypted key password; a
    /// null `solo` means no restriction by id, otherwise only the listed ids pass.
    /// </summary>
    private IQueryable<Empresa> ConEfirma(IReadOnlyCollection<int>? solo) => db.Empresas
        .Where(e => e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null &&
                    e.PasswordLlaveCifrada != null)
        .Where(e => solo == null || solo.Contains(e.Id));

    [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = [];
    [BindProperty(SupportsGet = true)] public FamiliaDeclaracion Familia { get; set; } = FamiliaDeclaracion.Mensual;
    /// <summary>True cuando el usuario ya pasó por /Empresas (también si dejó el filtro vacío), así no se re-impone la predeterminada.</summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)] public int Anio { get; set; }
    /// <summary>
    /// Card key used to narrow the table; only keys present in TarjetasDeclaraciones.Claves survive
    /// OnGetAsync.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? SoloCon { get; set; }

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public IReadOnlyList<FilaDeclaraciones> Filas { get; private set; } = [];
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new FiltrosResumenModel(Array.Empty<ChipFiltro>(), "dx-filtros", 0, false, Ruta);
    public ListaVaciaModel? ListaVacia { get; private set; }
    public string? Aviso { get; private set; }

    /// <summary>
    /// Also used as the base path for tab, card and filter URLs.
    /// </summary>
    private const string Ruta = "/Declaraciones";

    public IReadOnlyList<PestanaFamilia> Pestanas { get; private set; } = [];

    public static readonly string[] MesesCorto = DescargaXML.Core.Reportes.MesesEspanol.Abreviados;

    public const int PrimerEjercicioPortal = 2022;

    /// <summary>
    /// Fixed left-to-right order of the family tabs.
    /// </summary>
    private static readonly FamiliaDeclaracion[] OrdenPestanas =
        [FamiliaDeclaracion.Diot, FamiliaDeclaracion.Mensual, FamiliaDeclaracion.Anual];

    /// <summary>
    /// Any family other than Diot and Anual, including Mensual, gets the monthly label.
    /// </summary>
    public static string NombreFamilia(FamiliaDeclaracion f) => f switch
    {
        FamiliaDeclaracion.Diot => "DIOT",
        FamiliaDeclaracion.Anual => "Anual",
        _ => "Mensuales"
    };

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Picks up the message left by the POST handler before its redirect.
        Aviso = TempData["Aviso"] as string;
        // An out-of-range or missing year (0 when unbound) falls back to the current year in
        // Mexico time.
        if (Anio is < 2000 or > 2100) Anio = HoraMexico.DesdeUtc(reloj.GetUtcNow().UtcDateTime).Year;
        if (!Enum.IsDefined(Familia)) Familia = FamiliaDeclaracion.Mensual;

        // Replaces the requested ids with whatever the default-company service resolves for this
        // user, taking Filtrado into account.
        EmpresaIds = await new DescargaXML.Core.Servicios.ServicioEmpresaPredeterminada(db)
            .ResolverAsync(UsuarioActual.Id(User), EmpresaIds, Filtrado, ct);

        Empresas = (await Acceso.EmpresasVisiblesAsync(ct, true)).OrderBy(e => e.Rfc).ToList();
        Filas = await servicio.TablaAsync(EmpresaIds, Familia, Anio, ct);

        // Unknown keys are dropped so the later Claves lookups at the summary and empty-list steps
        // only run with a valid key.
        if (SoloCon != null && !TarjetasDeclaraciones.Claves.ContainsKey(SoloCon)) SoloCon = null;

        var filtros = new FiltrosDocumentos(Ruta, Anio, EmpresaIds, SoloCon, [$"Familia={Familia}"]);

        // Each tab keeps the year and companies but drops the card filter and switches only the
        // family.
        Pestanas = OrdenPestanas.Select(f => new PestanaFamilia(
            f, NombreFamilia(f),
            new FiltrosDocumentos(Ruta, Anio, EmpresaIds, null, [$"Familia={f}"]).Url(false, false),
            f == Familia)).ToList();

        // Antes de cortar por las tarjetas: el resumen cuenta todo lo del año.
        Tarjetas = TarjetasDeclaraciones.Armar(Filas, clave => filtros.UrlSoloCon(clave));

        if (SoloCon != null)
        {
            // Only the table is narrowed; Tarjetas still reflects the whole year.
            Filas = Filas.Where(f => TarjetasDeclaraciones.Coincide(f, SoloCon)).ToList();
        }

        FiltrosResumen = filtros.Resumen(Empresas, new[] { new ChipFiltro($"Año: {Anio}", null) },
            SoloCon == null ? null : TarjetasDeclaraciones.Claves[SoloCon], Filtrado);

        // The empty-list notice appears only when a card filter left zero rows, not when the year
        // itself has no rows.
        ListaVacia = SoloCon != null && Filas.Count == 0
            ? filtros.SinCoincidencias(TarjetasDeclaraciones.TextoVacio(SoloCon, Anio)) : null;
    }

    private DateOnly HoyMexico() => DateOnly.FromDateTime(HoraMexico.DesdeUtc(reloj.GetUtcNow().UtcDateTime));

    private IActionResult VolverALaMismaVista()
    {
        if (Anio is < 2000 or > 2100) Anio = HoraMexico.DesdeUtc(reloj.GetUtcNow().UtcDateTime).Year;

        // Redirects with Filtrado set so the default company is not imposed again, and clears the
        // card filter.
        return RedirectToPage(new
        {
            Filtrado = true,
            Familia,
            Anio,
            EmpresaIds,
            SoloCon = (string?)null
        });
    }

    private static TipoDocumentoPortalSat TipoIntento(FamiliaDeclaracion f) => ServicioDeclaraciones.TipoIntento(f);

    public async Task<IActionResult> OnPostBajarTodasAsync(CancellationToken ct)
    {
        if (!Enum.IsDefined(Familia)) return NotFound();

        var solo = await Acceso.SoloEmpresasAsync(ct);
        // A non-null empty set means the user has no assigned companies; null means no
        // restriction.
        if (solo is { Count: 0 }) { TempData["Aviso"] = "No tienes empresas asignadas."; return VolverALaMismaVista(); }
        if (Familia == FamiliaDeclaracion.Anual) return await BajarTodasAnualAsync(solo, ct);

        var ultimo = DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.UltimoPeriodoVencido(Familia, HoyMexico());
        // A null last due period is reported as the DIOT not having started yet.
        if (ultimo == null) { TempData["Aviso"] = "La nueva DIOT empieza en julio de 2025."; return VolverALaMismaVista(); }
        (var ejercicio, var periodo) = ultimo.Value;
        // Last day of the due month, e.g. ejercicio 2024 and periodo 2 give 2024-02-01, plus one
        // month, minus one day = 2024-02-29.
        var ultimoDia = new DateOnly(ejercicio, periodo, 1).AddMonths(1).AddDays(-1);

        // Copied into a local so the query captures that value rather than the bound property.
        var familia = Familia;

        // Keeps companies whose obligation of this family exists and had started by that last day
        // (or has no start date).
        var conObligacion = await ConEfirma(solo).Where(e => db.ObligacionesFiscales.Any(o =>
                o.EmpresaId == e.Id && o.Familia == familia &&
                (o.FechaInicio == null || o.FechaInicio <= ultimoDia)))
            .Select(e => e.Id).ToListAsync(ct);

        var leyenda = familia == FamiliaDeclaracion.Diot ? "DIOT" : "declaración mensual";
        var totales = await ConEfirma(solo).CountAsync(ct);
        // Companies that pass ConEfirma but lack the obligation are only counted and reported, not
        // requested.
        var omitidas = totales - conObligacion.Count;
        var avisoOmitidas = omitidas > 0 ? $" Se omitieron {omitidas} empresas sin obligación de {leyenda} en la constancia." : "";

        var obligacion = DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.Obligacion(familia);

        // An exclusion applies to the whole ejercicio unless it was reactivated: with
        // ReactivadaDesdeMes 7, periodo 5 is still excluded and periodo 8 is not.
        var excluidas = (await db.ExclusionesObligacion.AsNoTracking()
                .Where(x => conObligacion.Contains(x.EmpresaId) && x.Obligacion == obligacion && x.Ejercicio == ejercicio &&
                            (x.ReactivadaDesdeMes == null || periodo < x.ReactivadaDesdeMes))
                .Select(x => x.EmpresaId).ToListAsync(ct))
            .ToHashSet();
        conObligacion = conObligacion.Where(id => !excluidas.Contains(id)).ToList();
        if (excluidas.Count > 0) avisoOmitidas += $" Se omitieron {excluidas.Count} empresas con la {leyenda} marcada como no evaluada.";

        if (conObligacion.Count == 0)
        {
            TempData["Aviso"] = "No hay empresas por bajar: ninguna tiene obligación de " + leyenda + " en la constancia." + avisoOmitidas;
            return VolverALaMismaVista();
        }

        // One request for the single due period, covering all remaining companies.
        var r = await intentos.SolicitarTodasAsync(TipoIntento(Familia), ct, ejercicio, periodo, periodo, conObligacion);

        TempData["Aviso"] = r.Mensaje + avisoOmitidas;
        return VolverALaMismaVista();
    }

    /// <summary>
    /// Por empresa, su último ejercicio anual vencido; quedan fuera las que lo tienen marcado como no evaluado
    /// y las que no tenían la obligación en la constancia al cierre de ese ejercicio.
    /// </summary>
    private async Task<IActionResult> BajarTodasAnualAsync(IReadOnlyCollection<int>? solo, CancellationToken ct)
    {
        var ultimoDia = HoyMexico();
        // Companies that have any annual obligation; the start date is checked per ejercicio in
        // the loop.
        var sinAnunciadas = ConEfirma(solo).Where(e => db.ObligacionesFiscales.Any(o =>
            o.EmpresaId == e.Id && o.Familia == FamiliaDeclaracion.Anual));
        var rfcs = await sinAnunciadas.OrderBy(e => e.Id).Select(e => new { e.Id, e.Rfc }).ToListAsync(ct);

        // All annual obligation rows are loaded once so the loop can test start dates in memory.
        var anunciadas = await db.ObligacionesFiscales.AsNoTracking()
            .Where(o => o.Familia == FamiliaDeclaracion.Anual)
            .Select(o => new { o.EmpresaId, o.FechaInicio })
            .ToListAsync(ct);

        // Sorted by ejercicio, so the requests below go out in ascending year order.
        var conEjercicios = new SortedDictionary<int, List<int>>();
        var omitidasPorMarca = 0;
        foreach (var e in rfcs)
        {
            // Companies without a due annual ejercicio as of today are skipped and end up in the
            // "without obligation" count.
            if (DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.UltimoEjercicioAnualVencido(ultimoDia, e.Rfc) is not int ejercicio) continue;

            // Unlike the monthly path, any reactivation month lifts the exclusion for the annual
            // declaration.
            var excluida = await db.ExclusionesObligacion
                .AnyAsync(x => x.EmpresaId == e.Id &&
                               x.Obligacion == ObligacionEvaluada.Anual &&
                               x.Ejercicio == ejercicio &&
                               x.ReactivadaDesdeMes == null, ct);

            if (excluida) { omitidasPorMarca++; continue; }

            var finEjercicio = new DateOnly(ejercicio, 12, 31);
            // The obligation counts only if it had started by December 31 of that ejercicio.
            var conObligacion = anunciadas.Any(o =>
                o.EmpresaId == e.Id && (o.FechaInicio == null || o.FechaInicio <= finEjercicio));
            if (!conObligacion) continue;

            if (!conEjercicios.TryGetValue(ejercicio, out var empresas)) conEjercicios[ejercicio] = empresas = [];
            empresas.Add(e.Id);
        }

        var totalConObligacion = conEjercicios.Values.Sum(l => l.Count);
        var totales = await ConEfirma(solo).CountAsync(ct);
        // Whatever was neither grouped nor excluded by a mark is reported as lacking the
        // obligation.
        var omitidas = totales - totalConObligacion - omitidasPorMarca;
        var avisoSinObligacion = omitidas > 0 ? $" Se omitieron {omitidas} empresas sin obligación de declaración anual en la constancia." : "";
        var avisoMarcadas = omitidasPorMarca > 0 ? $" Se omitieron {omitidasPorMarca} empresas con la declaración anual marcada como no evaluada." : "";
        var avisoOmitidas = avisoSinObligacion + avisoMarcadas;

        if (totalConObligacion == 0)
        {
            TempData["Aviso"] = "No hay empresas por bajar: ninguna tiene obligación de declaración anual en la constancia." + avisoOmitidas;
            return VolverALaMismaVista();
        }

        var avisos = new List<string>();
        // One request per ejercicio, with period 0 to 0 for the annual declaration.
        foreach ((var ejercicio, var empresas) in conEjercicios)
        {
            var r = await intentos.SolicitarTodasAsync(
                TipoIntento(FamiliaDeclaracion.Anual), ct, ejercicio, 0, 0, empresas);
            avisos.Add(r.Mensaje);
        }

        TempData["Aviso"] = string.Join(" ", avisos) + avisoOmitidas;
        return VolverALaMismaVista();
    }

    public async Task<IActionResult> OnPostRevisarAnioAsync(int empresaId, CancellationToken ct)
    {
        // Access to the company is checked before any other validation.
        await Acceso.ExigirAsync(empresaId, ct);
        if (!Enum.IsDefined(Familia)) return NotFound();

        if (Familia == FamiliaDeclaracion.Anual)
        {
            if (Anio is < 2000 or > 2100)
                Anio = HoyMexico().Year;
            return await RevisarAniosAnualAsync(empresaId, ct);
        }

        var esDiot = Familia == FamiliaDeclaracion.Diot;
        var hoy = HoyMexico();
        if (Anio is < 2000 or > 2100) Anio = hoy.Year;

        if (esDiot && Anio < DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.PrimerPeriodoDiot.Ejercicio)
        {
            TempData["Aviso"] = "La nueva DIOT empieza en julio de 2025.";
            return VolverALaMismaVista();
        }

        if (Anio < PrimerEjercicioPortal)
        {
            TempData["Aviso"] = "El portal del SAT solo consulta desde 2022.";
            return VolverALaMismaVista();
        }

        // La DIOT no arranca en enero.
        var desde = esDiot && Anio == DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.PrimerPeriodoDiot.Ejercicio
            ? DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.PrimerPeriodoDiot.Periodo
            : 1;

        var hasta = 0;
        var ultimo = DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.UltimoPeriodoVencido(Familia, hoy);
        // Example with a last due period of (2025, 8): Anio 2024 gives 12, Anio 2025 gives 8, and
        // Anio 2026 gives 0, which falls below desde and triggers the notice below.
        if (ultimo != null) hasta = Anio < ultimo.Value.Ejercicio ? 12 : Anio == ultimo.Value.Ejercicio ? ultimo.Value.Periodo : 0;

        if (hasta < desde)
        {
            TempData["Aviso"] = $"Todavía no hay meses vencidos en {Anio}.";
            return VolverALaMismaVista();
        }

        // A single request for the range desde to hasta of the chosen year for this company.
        var r = await intentos.SolicitarAsync(empresaId, TipoIntento(Familia), ct, Anio, desde, hasta);
        TempData["Aviso"] = r.Mensaje;
        return VolverALaMismaVista();
    }

    /// <summary>
    /// Pide en una sola solicitud los ejercicios anuales vencidos, desde cuatro años antes del elegido
    /// (nunca antes de lo que consulta el portal) hasta el último vencido.
    /// </summary>
    private async Task<IActionResult> RevisarAniosAnualAsync(int empresaId, CancellationToken ct)
    {
        // A missing company yields 404 rather than a message.
        var rfc = await db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstOrDefaultAsync(ct);
        if (rfc == null) return NotFound();

        // E.g. Anio 2025 gives max(2021, 2022) = 2022.
        var primero = Math.Max(Anio - 4, PrimerEjercicioPortal);
        // With a last due ejercicio of 2024, ultimo = min(2025, 2024) = 2024; if none is due, 0
        // forces the early return.
        var ultimo = Math.Min(Anio, DescargaXML.Core.Declaraciones.EvaluadorDeclaraciones.UltimoEjercicioAnualVencido(HoyMexico(), rfc) ?? 0);
        if (ultimo < primero)
        {
            TempData["Aviso"] = "Aún no vence ninguna declaración anual";
            return VolverALaMismaVista();
        }

        // The extra argument is the first year of the range; it is passed only when the range
        // spans more than one year and is null when primero equals ultimo.
        var r = await intentos.SolicitarAsync(empresaId, TipoIntento(FamiliaDeclaracion.Anual), ct,
            ultimo, 0, 0, primero < ultimo ? primero : (int?)null);
        TempData["Aviso"] = r.Mensaje;
        return VolverALaMismaVista();
    }
}
