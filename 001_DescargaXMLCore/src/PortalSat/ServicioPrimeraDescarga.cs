using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// La descarga de rigor que corre cuando la empresa cuelga la e.firma: hasta 3 sesiones por día
/// y por empresa, sin encimarse con los intentos que ya están vivos.
/// </summary>
public class ServicioPrimeraDescarga
{
    /// <summary>Máximo de sesiones por empresa, por día, en este reparto.</summary>
    public const int MaxPorEmpresaPorDia = 3;

    private readonly AppDbContext _db;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly IBackgroundJobClient _jobs;
    private readonly TimeProvider _reloj;

    public ServicioPrimeraDescarga(
        AppDbContext db, ServicioIntentosPortalSat intentos, IBackgroundJobClient jobs, TimeProvider reloj)
    {
        _db = db;
        _intentos = intentos;
        _jobs = jobs;
        _reloj = reloj;
    }

    /// <summary>"Hoy" en México — la misma fecha que usa el resto del portal.</summary>
    public DateOnly Hoy => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>El plan ya repartido de la empresa, ordenado y con el estado de cada sesión.</summary>
    public async Task<PlanPrimeraDescarga?> PlanAsync(int empresaId, CancellationToken ct)
    {
        // Syncing first lets finished attempts show up in the returned states.
        await SincronizarAsync(ct);
        var renglones = await _db.PrimerasDescargasPortal.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId)
            .OrderBy(r => r.Orden).ThenBy(r => r.Id)
            .ToListAsync(ct);
        // A null result means the company has no plan at all, not just no pending sessions.
        return renglones.Count == 0 ? null : new PlanPrimeraDescarga(renglones);
    }

    /// <summary>
    /// Arma el plan a partir de lo que el usuario pidió y lo agenda.
    /// </summary>
    public async Task<ResultadoSolicitud> ProgramarAsync(
        int empresaId, IReadOnlyCollection<TipoDocumentoPortalSat> tipos,
        bool anioActual, bool anioAnterior, int? usuarioId, CancellationToken ct)
    {
        // Syncing first moves finished sessions out of Solicitado, so they no longer count as in
        // course below.
        await SincronizarAsync(ct);

        var listaLista = await _db.Empresas.AnyAsync(e => e.Id == empresaId
            && e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null, ct);
        if (!listaLista)
            return new ResultadoSolicitud(false,
                "La empresa no existe, no está activa o le falta la e.firma completa (.cer, .key y contraseña).");

        // Hecho and Fallido sessions do not block a new plan. The new plan deletes them along with
        // everything else.
        var yaHayUnoEnCurso = await _db.PrimerasDescargasPortal.AnyAsync(r =>
            r.EmpresaId == empresaId
            && (r.Estado == EstadoPrimeraDescarga.Programado || r.Estado == EstadoPrimeraDescarga.Solicitado
                || r.Estado == EstadoPrimeraDescarga.Pausado), ct);
        if (yaHayUnoEnCurso)
            return new ResultadoSolicitud(false,
                "Ya hay una primera descarga en curso para esta empresa.");

        var hoy = Hoy;
        var renglones = RepartoPrimeraDescarga.Calcular(tipos, anioActual, anioAnterior, hoy);
        // An empty reparto means there is nothing to schedule, and the existing plan is left
        // untouched.
        if (renglones.Count == 0)
            return new ResultadoSolicitud(false,
                "Elige al menos un documento y un año que ya tenga periodos vencidos.");

        await ProgramarRenglonesAsync(empresaId, renglones, OrigenPlanPortal.Alta, usuarioId, ct);

        // Las de hoy arrancan ya, sólo para esta empresa.
        var disparadas = await EjecutarDiaAsync(origen: OrigenLote.Manual, ct, empresaId);
        var resumen = disparadas > 0
            ? $"Primera descarga programada: {renglones.Count} sesiones en total; {disparadas} se intentan hoy y el resto en los días siguientes."
            : $"Primera descarga programada: {renglones.Count} sesiones a partir de la siguiente corrida.";
        return new ResultadoSolicitud(true, resumen);
    }

    /// <summary>
    /// Reemplaza el plan de la empresa por el que se le entrega: borra todas sus sesiones y agrega
    /// las nuevas como programadas.
    /// </summary>
    public async Task ProgramarRenglonesAsync(int empresaId, IReadOnlyCollection<RenglonPlan> renglones,
        OrigenPlanPortal origen, int? usuarioId, CancellationToken ct)
    {
        // All of the company's sessions are removed, including Hecho and Fallido ones. Deleting
        // and adding share one SaveChanges.
        var viejos = await _db.PrimerasDescargasPortal.Where(r => r.EmpresaId == empresaId).ToListAsync(ct);
        _db.PrimerasDescargasPortal.RemoveRange(viejos);

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        foreach (var r in renglones)
            _db.PrimerasDescargasPortal.Add(new PrimeraDescargaPortal
            {
                EmpresaId = empresaId,
                TipoDocumento = r.Tipo,
                Ejercicio = r.Ejercicio,
                EjercicioDesde = r.EjercicioDesde,
                PeriodoDesde = r.PeriodoDesde,
                PeriodoHasta = r.PeriodoHasta,
                Orden = r.Orden,
                Dia = r.Dia,
                Estado = EstadoPrimeraDescarga.Programado,
                CreadoUtc = ahora,
                CreadoPorId = usuarioId,
                Origen = origen,
            });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Corrida de la descarga de rigor. Sólo toma lo que está Programado y ya se venció; el resto
    /// espera su día. Por empresa se toman máximo 3 sesiones por corrida.
    /// </summary>
    public Task<int> EjecutarDiaAsync(CancellationToken ct, int? soloEmpresaId = null)
        => EjecutarDiaAsync(OrigenLote.Automatico, ct, soloEmpresaId);

    /// <param name="origen">
    /// De dónde viene: la corrida del portal lo deja en automático y el alta lo marca como manual.
    /// </param>
    public async Task<int> EjecutarDiaAsync(OrigenLote origen, CancellationToken ct, int? soloEmpresaId = null)
    {
        // Syncing first returns retryable failures to Programado with tomorrow's Dia, so they are
        // not taken again today.
        await SincronizarAsync(ct);

        var hoy = Hoy;

        // El reparto deja hasta 3 sesiones por empresa el mismo día, aunque cada una sea de otro
        // tipo de documento. Eso se reparte en turnos: una corrida no se traga todo el día, así que
        // las que se quedan para más tarde esperan la siguiente.
        const int capacidadPorCorrida = MaxPorEmpresaPorDia;

        // Sólo lo programado que ya venció, de una sola empresa si así se pide.
        var due = await _db.PrimerasDescargasPortal
            .Where(r => r.Estado == EstadoPrimeraDescarga.Programado && r.Dia <= hoy
                && (soloEmpresaId == null || r.EmpresaId == soloEmpresaId))
            .OrderBy(r => r.EmpresaId).ThenBy(r => r.Orden).ThenBy(r => r.Id)
            .ToListAsync(ct);
        if (due.Count == 0)
            return 0;

        // No se encima sobre lo que ya está corriendo: los intentos vivos de la misma empresa y tipo.
        var ocupados = new HashSet<(int empresaId, TipoDocumentoPortalSat tipo)>();
        foreach (var tipo in due.Select(r => r.TipoDocumento).Distinct())
        {
            // A company is busy for a document type if it has any live attempt of that type,
            // whatever that attempt was started for.
            foreach (var empresaId in await _intentos.Vivos(tipo).Select(i => i.EmpresaId).Distinct().ToListAsync(ct))
                ocupados.Add((empresaId, tipo));
        }

        var creados = new List<int>();
        // Each company gets at most three due sessions per run, in Orden. Busy sessions count
        // toward those three. Sessions beyond them are left Programado with a past Dia, so the
        // next run picks them up.
        foreach (var plan in due.GroupBy(r => r.EmpresaId))
            foreach (var r in plan.Take(capacidadPorCorrida))
            {
                if (ocupados.Contains((r.EmpresaId, r.TipoDocumento)))
                {
                    // Está ocupada: se corre mañana.
                    r.Dia = RepartoPrimeraDescarga.Reparto(hoy.AddDays(1), 0);
                    continue;
                }
                var intentoId = await _intentos.CrearIntentoAsync(
                    r.EmpresaId, r.TipoDocumento, origen, EstadoIntentoPortalSat.Pendiente, ct,
                    ejercicio: r.Ejercicio, periodoDesde: r.PeriodoDesde, periodoHasta: r.PeriodoHasta,
                    ejercicioDesde: r.EjercicioDesde, usuarioId: null);
                r.Estado = EstadoPrimeraDescarga.Solicitado;
                r.IntentoPortalSatId = intentoId;
                creados.Add(intentoId);
            }

        // Saving before enqueueing means that if the save throws, no job is queued for sessions
        // still marked Programado.
        await _db.SaveChangesAsync(ct);
        if (creados.Count > 0)
            _jobs.Enqueue<LotePortalSatJob>(j => j.EjecutarAsync(creados.ToArray(), CancellationToken.None));

        return creados.Count;
    }

    /// <summary>
    /// Pasa a las sesiones solicitadas el resultado de su intento ya terminado: hecha, de vuelta
    /// a programar para mañana, o fallida. Las que siguen en curso no se tocan.
    /// </summary>
    public async Task SincronizarAsync(CancellationToken ct)
    {
        var solicitadas = await _db.PrimerasDescargasPortal
            .Where(r => r.Estado == EstadoPrimeraDescarga.Solicitado)
            .ToListAsync(ct);
        if (solicitadas.Count == 0)
            return;

        // A session with no attempt id finds no match below and is marked Fallido.
        var ids = solicitadas.Where(r => r.IntentoPortalSatId != null)
            .Select(r => r.IntentoPortalSatId!.Value).ToList();
        var intentos = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => ids.Contains(i.Id))
            .Select(i => new { i.Id, i.Estado, i.UsoNavegador })
            .ToDictionaryAsync(i => i.Id, ct);

        var hoy = Hoy;
        var mañana = hoy.AddDays(1);
        var empresasPorPausar = new HashSet<int>();

        foreach (var r in solicitadas)
        {
            var intento = r.IntentoPortalSatId != null && intentos.TryGetValue(r.IntentoPortalSatId.Value, out var i)
                ? i : null;

            // El intento ya no existe: la sesión se da por fallida.
            if (intento is null)
            {
                r.Estado = EstadoPrimeraDescarga.Fallido;
                empresasPorPausar.Add(r.EmpresaId);
                continue;
            }

            // Any attempt state other than Exitoso or Fallido counts as still running.
            if (intento.Estado is not (EstadoIntentoPortalSat.Exitoso or EstadoIntentoPortalSat.Fallido))
                continue; // el intento sigue en curso

            if (intento.Estado == EstadoIntentoPortalSat.Exitoso)
                r.Estado = EstadoPrimeraDescarga.Hecho;
            else if (!intento.UsoNavegador)
            {
                r.Estado = EstadoPrimeraDescarga.Programado;
                r.Dia = mañana;
                // Clearing the attempt drops this session from the join in the pause check until a
                // new attempt is linked.
                r.IntentoPortalSatId = null;
            }
            else
            {
                r.Estado = EstadoPrimeraDescarga.Fallido;
                empresasPorPausar.Add(r.EmpresaId);
            }
        }

        // The pause check queries the database, so the new Hecho and Fallido states must be saved
        // first.
        await _db.SaveChangesAsync(ct);
        foreach (var empresaId in empresasPorPausar)
            await PausarSiDosFallasSeguidasAsync(empresaId, ct);
    }

    /// <summary>
    /// Reanuda el plan: las sesiones pausadas o fallidas vuelven a programarse a partir de mañana.
    /// </summary>
    public async Task ReanudarAsync(int empresaId, CancellationToken ct)
    {
        var pausadas = await _db.PrimerasDescargasPortal
            .Where(r => r.EmpresaId == empresaId
                && (r.Estado == EstadoPrimeraDescarga.Pausado || r.Estado == EstadoPrimeraDescarga.Fallido))
            .OrderBy(r => r.Orden).ThenBy(r => r.Id)
            .ToListAsync(ct);
        if (pausadas.Count == 0)
            return;

        var mañana = Hoy.AddDays(1);
        // Sessions are rescheduled in Orden, and each session's position is passed to the reparto.
        for (var i = 0; i < pausadas.Count; i++)
        {
            pausadas[i].Estado = EstadoPrimeraDescarga.Programado;
            pausadas[i].Dia = RepartoPrimeraDescarga.Reparto(mañana, i);
            pausadas[i].IntentoPortalSatId = null;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Vuelve a programar una sesión que falló, a partir de mañana.</summary>
    public async Task ReintentarAsync(int renglonId, CancellationToken ct)
    {
        var r = await _db.PrimerasDescargasPortal.FirstOrDefaultAsync(x => x.Id == renglonId, ct);
        // Only Fallido sessions are retried here. Pausado ones come back through ReanudarAsync.
        if (r is null || r.Estado != EstadoPrimeraDescarga.Fallido)
            return;

        r.Estado = EstadoPrimeraDescarga.Programado;
        r.Dia = RepartoPrimeraDescarga.Reparto(Hoy.AddDays(1), 0);
        r.IntentoPortalSatId = null;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Si las dos últimas sesiones terminadas de la empresa fallaron, se pausa lo que le queda
    /// programado. Se reanuda cuando se revisa.
    /// </summary>
    private async Task PausarSiDosFallasSeguidasAsync(int empresaId, CancellationToken ct)
    {
        // Only sessions whose linked attempt exists and has a TerminadoUtc count. A session failed
        // for a missing attempt has no match in this join. Equal finish times are ordered by
        // newest session Id.
        var ultimas = await _db.PrimerasDescargasPortal
            .Join(_db.IntentosPortalSat, r => r.IntentoPortalSatId, i => (int?)i.Id, (r, i) => new { r, i })
            .Where(x => x.r.EmpresaId == empresaId && x.i.TerminadoUtc != null
                && (x.r.Estado == EstadoPrimeraDescarga.Hecho || x.r.Estado == EstadoPrimeraDescarga.Fallido))
            .OrderByDescending(x => x.i.TerminadoUtc)
            .ThenByDescending(x => x.r.Id)
            .Select(x => x.r.Estado)
            .Take(2)
            .ToListAsync(ct);

        // A single finished session, or any Hecho among the last two, leaves the plan running.
        if (ultimas.Count < 2 || ultimas.Any(e => e != EstadoPrimeraDescarga.Fallido))
            return;

        var resto = await _db.PrimerasDescargasPortal
            .Where(r => r.EmpresaId == empresaId && r.Estado == EstadoPrimeraDescarga.Programado)
            .ToListAsync(ct);
        if (resto.Count == 0)
            return;

        // Only Programado sessions are paused. Solicitado ones keep their attempt and are synced
        // as usual.
        foreach (var r in resto)
            r.Estado = EstadoPrimeraDescarga.Pausado;
        await _db.SaveChangesAsync(ct);
    }
}
