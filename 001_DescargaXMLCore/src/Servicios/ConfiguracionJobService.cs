/*
 * Keeps a single configuration row in the database and turns its values into Hangfire recurring
 * jobs whose cron expressions are evaluated in the zone held by `PortalSat.HoraMexico.Zona`. Most
 * `Guardar*` methods follow the same path: check the input, load or create the row, set the field
 * and the audit columns, save, and then call the matching `Reprogramar*` so the live schedule
 * matches what was stored. `Reprogramar*` methods register a job under a fixed id, so calling one
 * again replaces that job's schedule instead of adding a new one. Methods without parameters
 * install fixed schedules. The name structure, PDF retention period and EFOS URL setters only save
 * and never reschedule.
 */
using System.Linq.Expressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Configuración operativa de los jobs automáticos: cada cuántas horas corre la sincronización,
/// qué ventana consulta y a qué hora corre cada tarea. Se guarda en BD para ajustarla sin tocar
/// el servidor.
/// </summary>
public sealed class ConfiguracionJobService
{
    /// <summary>
    /// Every read and write in this class filters on this id, so the table holds one configuration
    /// row that all settings share.
    /// </summary>
    private const int IdUnico = 1;

    // Ids de los jobs recurrentes. Estables a propósito: mantener uno evita que Hangfire
    // duplique el mismo job en cada redeploy.
    public const string IdJobDiario = "sincronizacion-sat-diaria";
    /// <summary>
    /// Each constant is the key passed to `AddOrUpdate` in its `Reprogramar` method. Hangfire
    /// identifies a recurring job by that key, so renaming one registers a second job under the new
    /// key and leaves the old one in Hangfire storage.
    /// </summary>
    public const string IdJobConstancia = "constancia-fiscal-mensual";
    public const string IdJobOpinion = "opinion-cumplimiento-mensual";
    public const string IdJobOpinionImss = "opinion-imss-mensual";
    public const string IdJobBuzonTributario = "buzon-tributario-diario";
    public const string IdJobDeclaraciones = "declaraciones-mensuales";
    public const string IdJobDiot = "diot-mensual";
    public const string IdJobAnual = "declaracion-anual";
    public const string IdJobContabilidadElectronica = "contabilidad-electronica-mensual";
    public const string IdJobPendientes = "pendientes-semanal";
    public const string IdJobVisorSat = "visor-sat-semanal";
    public const string IdJobDespacho = "despacho-recurrentes";
    public const string IdJobEfos = "efos-semanal";
    public const string IdJobAvisos = "avisos-correo";
    public const string IdJobLicencia = "renovacion-licencia";
    public const string IdJobMigracionAlmacen = "migracion-almacen";
    public const string IdJobPlazoDocumentos = "plazo-documentos";
    public const string IdJobRevisionAlmacen = "revision-almacen";
    public const string IdJobVaciadoAlmacen = "vaciado-almacen";
    public const string IdJobRetiroColumnas = "retiro-columnas";
    public const string IdJobPlazoLogs = "plazo-logs";
    public const string IdJobBitacoraMcp = "bitacora-mcp-limpieza";
    public const string IdJobPrimeraDescarga = "primera-descarga-portal";

    private readonly AppDbContext _db;
    /// <summary>
    /// Every `Reprogramar` method writes through this manager. Schedules therefore live in Hangfire
    /// storage, apart from the row kept through `_db`, and the two only stay aligned because each
    /// `Guardar` method that changes a schedule value calls its `Reprogramar` right after saving.
    /// </summary>
    private readonly Hangfire.IRecurringJobManager _recurringJobs;

    public ConfiguracionJobService(AppDbContext db, Hangfire.IRecurringJobManager recurringJobs)
    {
        _db = db;
        _recurringJobs = recurringJobs;
    }

    /// <summary>
    /// Returns the stored row, or a new `ConfiguracionJob` with `Id` 1 and its default property
    /// values when none exists. The new object is not added to the context, so reading settings on
    /// an empty database creates no row, and changes made to that object are not persisted by a
    /// later save.
    /// </summary>
    public async Task<ConfiguracionJob> ObtenerAsync(CancellationToken ct)
    {
        return await _db.ConfiguracionesJob.FirstOrDefaultAsync(c => c.Id == IdUnico, ct)
               ?? new ConfiguracionJob { Id = IdUnico };
    }

    /// <summary>
    /// The row is saved before the job is rescheduled. If `SaveChangesAsync` throws,
    /// `ReprogramarJobDiario` is never reached and the Hangfire schedule keeps its previous
    /// interval.
    /// </summary>
    public async Task GuardarAsync(
        int intervaloHoras, int ventanaDias, int? usuarioId, CancellationToken ct)
    {
        // Find-or-create. A missing row is added to the context before its fields are set, so the
        // single `SaveChangesAsync` below inserts it. An existing tracked row is updated instead.
        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.IntervaloHoras = intervaloHoras;
        c.VentanaDias = ventanaDias;
        // Audit columns are stamped in UTC on every write, whichever setting changed.
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobDiario(intervaloHoras);
    }

    /// <summary>
    /// Reads through `ObtenerAsync`, so with no stored row the default `EstructuraNombreArchivo` of
    /// a fresh entity is what gets parsed. The parsing rules belong to
    /// `FormadorNombreArchivo.ParsearEstructura`.
    /// </summary>
    public async Task<IReadOnlyList<Exportacion.CampoNombreArchivo>> ObtenerEstructuraNombreAsync(CancellationToken ct)
    {
        var c = await ObtenerAsync(ct);
        return Exportacion.FormadorNombreArchivo.ParsearEstructura(c.EstructuraNombreArchivo);
    }

    public async Task GuardarEstructuraNombreAsync(
        IReadOnlyList<Exportacion.CampoNombreArchivo> estructura, int? usuarioId, CancellationToken ct)
    {
        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        // The list is stored as the text produced by `SerializarEstructura`, the same form that
        // `ObtenerEstructuraNombreAsync` parses back. No job is rescheduled because this value is
        // not a schedule.
        c.EstructuraNombreArchivo = Exportacion.FormadorNombreArchivo.SerializarEstructura(estructura);
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Programa el job diario con un cron anclado a horas exactas (cada 24 h es todos los
    /// dias a la medianoche, hora de México).
    /// </summary>
    public void ReprogramarJobDiario(int intervaloHoras)
    {
        var cron = intervaloHoras == 24 ? "0 0 * * *" : $"0 */{intervaloHoras} * * *";

        // The lambda is stored as an expression, so `CancellationToken.None` is what the job
        // receives on every run. `SincronizacionSatJob` is resolved by Hangfire when the job
        // fires, not when it is registered here.
        _recurringJobs.AddOrUpdate<SincronizacionSatJob>(
            IdJobDiario,
            job => job.EjecutarAsync(CancellationToken.None),
            cron,
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Hora de la descarga de la constancia de situación fiscal, que corre del 1 al 5 de
    /// cada mes.
    /// </summary>
    public async Task GuardarHoraConstanciaAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        // The range is checked before any database access, so an invalid hour neither changes the
        // row nor reaches the cron string, where a value outside 0–23 would make an invalid hour
        // field.
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraConstancia = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        // Rescheduled only after a successful save, with the same value just stored.
        ReprogramarJobConstancia(hora);
    }

    /// <summary>Del 1 al 5 de cada mes, a la hora elegida.</summary>
    public void ReprogramarJobConstancia(int hora)
    {
        // Hour 9 gives "0 9 1-5 * *": 09:00 on days 1 through 5, five runs each month.
        _recurringJobs.AddOrUpdate<PortalSat.ConstanciaFiscalJob>(
            IdJobConstancia,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 1-5 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la descarga de la opinión de cumplimiento (32-D).</summary>
    public async Task GuardarHoraOpinionAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        // Same guard as the other hour setters. It runs before the lookup, so a rejected call
        // leaves both the row and the opinion job untouched.
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraOpinion = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobOpinion(hora);
    }

    /// <summary>Del 27 al 31 de cada mes, a la hora elegida.</summary>
    public void ReprogramarJobOpinion(int hora)
    {
        // The day field is 27–31, and cron fires only on days that exist. February gets two runs
        // (27, 28) or three in a leap year, 30-day months get four, and 31-day months get five.
        _recurringJobs.AddOrUpdate<PortalSat.OpinionCumplimientoJob>(
            IdJobOpinion,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 27-31 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la descarga de la opinión de cumplimiento del IMSS.</summary>
    public async Task GuardarHoraOpinionImssAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraOpinionImss = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobOpinionImss(hora);
    }

    /// <summary>Los mismos días que la opinión del SAT (27 a 31), a su propia hora.</summary>
    public void ReprogramarJobOpinionImss(int hora)
    {
        // Uses the same day range as the SAT opinion but a separate id and hour field. Choosing
        // the same hour for both starts two independent jobs at the same minute.
        _recurringJobs.AddOrUpdate<PortalSat.OpinionImssJob>(
            IdJobOpinionImss,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 27-31 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la revisión del buzón tributario.</summary>
    public async Task GuardarHoraBuzonTributarioAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        // Validation comes before the row is loaded or created, so a bad hour never creates the
        // row.
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraBuzonTributario = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobBuzonTributario(hora);
    }

    /// <summary>De lunes a viernes, a la hora elegida.</summary>
    public void ReprogramarJobBuzonTributario(int hora)
    {
        // Here "1-5" is the day-of-week field, not the day of the month. Hour 8 gives "0 8 * *
        // 1-5", 08:00 Monday through Friday.
        _recurringJobs.AddOrUpdate<BuzonTributario.BuzonTributarioJob>(
            IdJobBuzonTributario,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} * * 1-5",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de las declaraciones mensuales.</summary>
    public async Task GuardarHoraDeclaracionesAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraDeclaraciones = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobDeclaraciones(hora);
    }

    /// <summary>Del 22 al 28 de cada mes, a la hora elegida.</summary>
    public void ReprogramarJobDeclaraciones(int hora)
    {
        // Days 22 to 28 exist in every month, so this job always runs seven times a month at the
        // chosen hour.
        _recurringJobs.AddOrUpdate<Declaraciones.DeclaracionesMensualesJob>(
            IdJobDeclaraciones,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 22-28 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la DIOT mensual.</summary>
    public async Task GuardarHoraDiotAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        // Only `HoraDiot` and the audit columns change. The monthly declarations hour stored in
        // `HoraDeclaraciones` is left as it was.
        c.HoraDiot = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobDiot(hora);
    }

    /// <summary>El 22 al 28 de cada mes, en la misma semana que las declaraciones.</summary>
    public void ReprogramarJobDiot(int hora)
    {
        // Same day range as the declarations job but under its own id, so each job keeps its own
        // hour.
        _recurringJobs.AddOrUpdate<Declaraciones.DiotMensualJob>(
            IdJobDiot,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 22-28 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la declaración anual.</summary>
    public async Task GuardarHoraAnualAsync(int hora, int? usuarioId,
        CancellationToken ct)
    {
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraAnual = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobAnual(hora);
    }

    /// <summary>
    /// Del 1 al 7 de abril y de mayo, a la hora elegida.
    /// </summary>
    public void ReprogramarJobAnual(int hora)
    {
        // The month field "4,5" limits runs to April and May. With days 1–7 that makes 14 runs a
        // year. Hour 10 gives "0 10 1-7 4,5 *".
        _recurringJobs.AddOrUpdate<Declaraciones.DeclaracionAnualJob>(
            IdJobAnual,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 1-7 4,5 *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Hora de la contabilidad electrónica mensual.</summary>
    public async Task GuardarHoraContabilidadElectronicaAsync(int hora, int? usuarioId,
        CancellationToken ct)
    {
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraContabilidadElectronica = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobContabilidadElectronica(hora);
    }

    /// <summary>
    /// Del 8 al 12 de cada mes, a la hora elegida.
    /// </summary>
    public void ReprogramarJobContabilidadElectronica(int hora)
    {
        // Hour 7 gives "0 7 8-12 * *": 07:00 on days 8 to 12, five runs each month, since those
        // days exist in every month.
        _recurringJobs.AddOrUpdate<ContabilidadElectronica.ContabilidadElectronicaJob>(
            IdJobContabilidadElectronica,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} 8-12 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Día de la semana (0 = domingo... 6 = sábado) y hora (0 a 23) en que se
    /// revisa lo pendiente.
    /// </summary>
    public async Task GuardarProgramaPendientesAsync(int dia, int hora, int? usuarioId, CancellationToken ct)
    {
        // `dia` follows the cron day-of-week field, 0 = Sunday to 6 = Saturday. Both checks run
        // before the database, so either bad argument leaves row and schedule as they were.
        if (dia is < 0 or > 6)
            throw new ArgumentOutOfRangeException(nameof(dia), "El día debe ser de 0 (domingo) a 6 (sábado).");
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.DiaPendientes = dia;
        c.HoraPendientes = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobPendientes(dia, hora);
    }

    public void ReprogramarJobPendientes(int dia, int hora)
    {
        // This job calls `EjecutarSemanalAsync` rather than `EjecutarAsync`. Day 1 and hour 10
        // give "0 10 * * 1", Mondays at 10:00.
        _recurringJobs.AddOrUpdate<Pendientes.EvaluacionPendientesJob>(
            IdJobPendientes,
            job => job.EjecutarSemanalAsync(CancellationToken.None),
            $"0 {hora} * * {dia}",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Día (0 = domingo... 6 = sábado) y hora del visor del SAT.</summary>
    public async Task GuardarProgramaVisorSatAsync(int dia, int hora, int? usuarioId, CancellationToken ct)
    {
        if (dia is < 0 or > 6)
            throw new ArgumentOutOfRangeException(nameof(dia), "El día debe ser de 0 (domingo) a 6 (sábado).");
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.DiaVisorSat = dia;
        c.HoraVisorSat = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobVisorSat(dia, hora);
    }

    public void ReprogramarJobVisorSat(int dia, int hora)
    {
        // Same cron shape as the pending-items job, but driven by `DiaVisorSat`/`HoraVisorSat`.
        // Day 0 and hour 6 give "0 6 * * 0", Sundays at 06:00.
        _recurringJobs.AddOrUpdate<VisorSat.VisorSatJob>(
            IdJobVisorSat,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} * * {dia}",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Hora de las tareas recurrentes del despacho, que corren todos los días.
    /// </summary>
    public async Task GuardarHoraDespachoAsync(int hora, int? usuarioId, CancellationToken ct)
    {
        // Same 0–23 range check, needed because the value is placed directly into the hour field
        // of the daily cron.
        if (hora is < 0 or > 23)
            throw new ArgumentOutOfRangeException(nameof(hora), "La hora debe ser de 0 a 23.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        c.HoraDespacho = hora;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);

        ReprogramarJobDespacho(hora);
    }

    public void ReprogramarJobEfos()
    {
        // The schedule is fixed and not read from the row. `OrigenActualizacionEfos.Automatica` is
        // stored in the job expression and passed as the origin argument on every scheduled run.
        _recurringJobs.AddOrUpdate<Efos.ActualizacionEfosJob>(
            IdJobEfos,
            job => job.EjecutarAsync(Dominio.OrigenActualizacionEfos.Automatica, CancellationToken.None),
            "0 6 * * 1",  // lunes 6 h, hora de México
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Primera descarga del portal: todos los días a las 7 h.</summary>
    public void ReprogramarJobPrimeraDescarga()
    {
        // Fixed schedule with no stored setting: "0 7 * * *" fires every day at 07:00 in the
        // configured zone.
        _recurringJobs.AddOrUpdate<PortalSat.PrimeraDescargaPortalJob>(
            IdJobPrimeraDescarga,
            job => job.EjecutarAsync(CancellationToken.None),
            "0 7 * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Avisos por correo de lunes a viernes, a la hora indicada.</summary>
    public void ReprogramarJobAvisos(int hora)
    {
        // This method does not check `hora` itself. Callers must pass 0 to 23 or the cron string
        // gets an invalid hour field.
        _recurringJobs.AddOrUpdate<Avisos.AvisosCorreoJob>(
            IdJobAvisos,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} * * 1-5",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Renovación de la licencia cada seis horas.
    /// </summary>
    public void ReprogramarJobLicencia()
    {
        _recurringJobs.AddOrUpdate<Licencias.RenovacionLicenciaJob>(
            IdJobLicencia,
            job => job.EjecutarAsync(CancellationToken.None),
            "0 */6 * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    public void ReprogramarJobMigracionAlmacen()
    {
        // Fires at minute 15 of every hour. The emptying and column-removal jobs use minutes 45
        // and 50, so these three hourly jobs start at different minutes.
        _recurringJobs.AddOrUpdate<Almacen.MigracionAlmacenJob>(
            IdJobMigracionAlmacen,
            job => job.EjecutarAsync(CancellationToken.None),
            "15 * * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Plazo de conservación de los PDF, en meses (1 a 120), o sin plazo. Lo aplica el job
    /// semanal del plazo de documentos.
    /// </summary>
    public async Task GuardarMesesConservarPdfAsync(int? meses, int? usuarioId, CancellationToken ct)
    {
        // `null` means no limit and is accepted. A number must be 1 to 120, so 0 or 121 throw
        // before anything is loaded, while 1 and 120 pass.
        if (meses.HasValue && (meses.Value < 1 || meses.Value > 120))
            throw new ArgumentOutOfRangeException(nameof(meses), "El plazo debe ser de 1 a 120 meses, o sin plazo.");

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        // No job is rescheduled here because the retention period is not part of any cron
        // expression.
        c.MesesConservarPdf = meses;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;

        // Se deja constancia del nuevo plazo en la bitácora.
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            Tipo = TipoEvento.Usuarios,
            Exito = true,
            Mensaje = meses.HasValue ? $"Plazo de los PDF: {meses} meses" : "Plazo de los PDF: sin plazo"
        });
        // The row change and the log entry are saved by one `SaveChangesAsync` call, so either
        // both are written or neither is.
        await _db.SaveChangesAsync(ct);
    }

    public void ReprogramarJobPlazoDocumentos()
    {
        // Sunday 03:30. The log retention job (03:45) and the storage review (04:00) follow at
        // 15-minute steps on the same morning.
        _recurringJobs.AddOrUpdate<Almacen.PlazoDocumentosJob>(
            IdJobPlazoDocumentos,
            job => job.EjecutarAsync(CancellationToken.None),
            "30 3 * * 0", // domingo 03:30
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Plazo de los logs: domingo 03:45, tras el plazo de documentos.</summary>
    public void ReprogramarJobPlazoLogs()
    {
        // "45 3 * * 0" places it 15 minutes after the document retention job on the same Sunday.
        _recurringJobs.AddOrUpdate<PlazoLogsJob>(
            IdJobPlazoLogs,
            job => job.EjecutarAsync(CancellationToken.None),
            "45 3 * * 0",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>Limpieza de la bitácora del MCP: día 1 de cada mes, 04:15.</summary>
    public void ReprogramarJobBitacoraMcp()
    {
        // "15 4 1 * *" runs once a month, on day 1 at 04:15.
        _recurringJobs.AddOrUpdate<Mcp.LimpiezaBitacoraMcpJob>(
            IdJobBitacoraMcp,
            job => job.EjecutarAsync(CancellationToken.None),
            "15 4 1 * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    public void ReprogramarJobVaciadoAlmacen()
    {
        // Minute 45 of every hour, between the hourly jobs at minutes 15 and 50.
        _recurringJobs.AddOrUpdate<Almacen.VaciadoAlmacenJob>(
            IdJobVaciadoAlmacen,
            job => job.EjecutarAsync(CancellationToken.None),
            "45 * * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    public void ReprogramarJobRetiroColumnas()
    {
        // Minute 50 of every hour, the last of the three hourly storage jobs.
        _recurringJobs.AddOrUpdate<Almacen.RetiroColumnasJob>(
            IdJobRetiroColumnas,
            job => job.EjecutarAsync(CancellationToken.None),
            "50 * * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    public void ReprogramarJobRevisionAlmacen()
    {
        // Sunday 04:00, after the 03:30 and 03:45 retention jobs.
        _recurringJobs.AddOrUpdate<Almacen.RevisionAlmacenJob>(
            IdJobRevisionAlmacen,
            job => job.EjecutarAsync(CancellationToken.None),
            "0 4 * * 0", // domingo 04:00
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>La URL de la lista oficial de EFOS: absoluta, http o https, de hasta
    /// 500 caracteres.</summary>
    public async Task GuardarUrlListaEfosAsync(string url, int? usuarioId, CancellationToken ct)
    {
        url = (url ?? string.Empty).Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Escribe una dirección completa (http:// o https://).", nameof(url));
        // The length is checked only after the URL has parsed, so a long but malformed value gets
        // the invalid-address message rather than the too-long one.
        if (url.Length > 500)
            throw new ArgumentException("La dirección es demasiado larga.", nameof(url));

        var c = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (c is null)
        {
            c = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(c);
        }

        // Stores the trimmed text, not `uri.ToString()`, so the address is kept as written apart
        // from surrounding whitespace.
        c.UrlListaEfos = url;
        c.ModificadoUtc = DateTime.UtcNow;
        c.ModificadoPorUsuarioId = usuarioId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Called by `GuardarHoraDespachoAsync` after the save. Hour 18 gives "0 18 * * *", every day
    /// at 18:00.
    /// </summary>
    public void ReprogramarJobDespacho(int hora)
    {
        _recurringJobs.AddOrUpdate<Despacho.DespachoRecurrentesJob>(
            IdJobDespacho,
            job => job.EjecutarAsync(CancellationToken.None),
            $"0 {hora} * * *",
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }

    /// <summary>
    /// Sincronización de cancelados: una vez a la semana, los lunes a las 3 h.
    /// </summary>
    public void ReprogramarJobCancelados()
    {
        // This job's id is written inline rather than taken from the constants above.
        // `Cron.Weekly(DayOfWeek.Monday, 3)` builds the cron for Mondays at 03:00, evaluated in
        // the same zone as every other job here.
        _recurringJobs.AddOrUpdate<SincronizacionCanceladosJob>(
            "sincronizacion-cancelados-semanal",
            job => job.EjecutarAsync(CancellationToken.None),
            Hangfire.Cron.Weekly(DayOfWeek.Monday, 3),
            new Hangfire.RecurringJobOptions { TimeZone = PortalSat.HoraMexico.Zona });
    }
}
