/*
 * Finds a company's store files whose stored file no longer exists and classifies each one,
 * through Clasificar, as recoverable or not. The classification uses the record that owns the
 * file, today's date in Mexico time and the configured PDF retention limit. RevisarAsync only
 * reports that classification, although it also saves the missing count. ProgramarAsync acts on it
 * inside one transaction: it releases the owners' references, removes the recoverable file rows
 * and stamps the others as unavailable. It then schedules portal sessions through
 * ServicioPrimeraDescarga and commits, and only after the commit runs the day's batch.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Cuando un PDF volvió a faltar en el almacén (lo borró alguien del disco o el fichero cayó), este
/// servicio suelta los registros que lo usaban, marca los que ya no se pueden recuperar y reparte de
/// nuevo los documentos que faltan sus PDF, hasta tres sesiones por día como en la primera descarga.
/// </summary>
public sealed partial class RecuperacionPdf
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Built in the constructor over the same context instance, so it shares the context whose
    /// transaction ProgramarAsync opens.
    /// </summary>
    private readonly FaltantesPdf _faltantes;
    private readonly IAlmacenArchivosEscritura _almacen;
    private readonly ServicioPrimeraDescarga _primera;
    private readonly TimeProvider _reloj;

    public RecuperacionPdf(
        AppDbContext db,
        IAlmacenArchivosEscritura almacen,
        ServicioPrimeraDescarga primera,
        TimeProvider reloj)
    {
        _db = db;
        _almacen = almacen;
        _primera = primera;
        _reloj = reloj;
        _faltantes = new FaltantesPdf(db, almacen, reloj);
    }

    /// <summary>Lo que se repartiría, sin soltar nada; sólo actualiza el conteo de faltantes.</summary>
    public async Task<RevisionRecuperacion> RevisarAsync(int empresaId, CancellationToken ct)
    {
        // A null plan counts as not alive; unlike ProgramarAsync, review does not refuse a live
        // plan and only reports it.
        var plan = await _primera.PlanAsync(empresaId, ct);
        var detalle = await DetalleAsync(empresaId, ct);
        var efirma = await EfirmaCompletaAsync(empresaId, ct);
        var revision = Revision(detalle, efirma, plan?.Vivo ?? false);
        // Review is not read-only: the missing count is saved on every call.
        await _faltantes.GuardarConteoAsync(empresaId, revision.Faltantes, ct);
        return revision;
    }

    /// <summary>
    /// Limpia los faltantes recuperables y reparte de nuevo lo que falta sus PDF. Los no recuperables
    /// se marcan como no disponibles.
    /// </summary>
    public async Task<ResultadoSolicitud> ProgramarAsync(int empresaId, int? usuarioId, CancellationToken ct)
    {
        // Both refusals happen before the transaction opens, so they write nothing.
        if (!await EmpresaActivaAsync(empresaId, ct))
            return new ResultadoSolicitud(false, "La empresa no existe o no está activa.");
        if ((await _primera.PlanAsync(empresaId, ct))?.Vivo == true)
            return new ResultadoSolicitud(
                false, "Ya hay una primera descarga en curso para esta empresa. Espera a que termine.");

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Returns inside the try leave through finally without a commit, so the transaction is
        // disposed uncommitted.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var detalle = await DetalleAsync(empresaId, ct);
            // e.firma is demanded only when something is recoverable; if every missing file is
            // non-recoverable, marking goes ahead without it.
            if (detalle.Any(d => d.Recuperable) && !await EfirmaCompletaAsync(empresaId, ct))
                return new ResultadoSolicitud(
                    false, "Le falta la e.firma completa (.cer, .key y contraseña): sin ella no se pueden volver a pedir PDF.");

            // With nothing missing, the count is reset to zero and committed, but the result still
            // reports no success.
            if (detalle.Count == 0)
            {
                await _faltantes.GuardarConteoAsync(empresaId, 0, ct);
                await tx.CommitAsync(ct);
                return new ResultadoSolicitud(false, "Todos los PDF de esta empresa están en el almacén.");
            }

            // Both flags are fixed because e.firma and the live plan were already checked above.
            var revision = Revision(detalle, efirma: true, planVivo: false);
            // 3 is the per-day session cap that Mensaje also quotes.
            var renglones = RepartoRecuperacion.Calcular(revision.Grupos, _primera.Hoy, 3);
            var aSoltar = detalle.Where(d => d.Recuperable).Select(d => d.ArchivoId).ToHashSet();
            var noRecuperables = detalle.Where(d => !d.Recuperable).Select(d => d.ArchivoId).ToHashSet();

            // References are released and saved first, before the file rows they point to are
            // removed.
            await SoltarAsync(empresaId, aSoltar, ct);
            // The rows are reloaded tracked, using the same filter as DetalleAsync, because
            // DetalleAsync read them with AsNoTracking and they could not be changed from there.
            foreach (var r in await _db.ArchivosAlmacen.Where(a =>
                         a.EmpresaId == empresaId && a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
                     .ToListAsync(ct))
                if (aSoltar.Contains(r.Id))
                    _db.ArchivosAlmacen.Remove(r);
                else if (noRecuperables.Contains(r.Id))
                    r.NoDisponibleUtc = ahora;
            await _db.SaveChangesAsync(ct);

            if (renglones.Count > 0)
                await _primera.ProgramarRenglonesAsync(
                    empresaId, renglones, OrigenPlanPortal.Recuperacion, usuarioId, ct);

            // The count is recomputed after the changes rather than taken from detalle, since
            // removed and stamped rows drop out of it.
            await _faltantes.GuardarConteoAsync(empresaId, await _faltantes.ContarFaltantesPdfAsync(empresaId, ct), ct);
            await tx.CommitAsync(ct);

            // This runs after the commit, so an exception here leaves the released references and
            // removed rows in place.
            if (renglones.Count > 0)
                await _primera.EjecutarDiaAsync(OrigenLote.Manual, ct, empresaId);

            // Success means at least one row was scheduled. For example, 4 rows and 2
            // non-recoverable files give "Se programaron 4 sesiones del portal, hasta 3 por día; 2
            // PDF ya no los entrega el SAT y quedan marcados."
            return new ResultadoSolicitud(renglones.Count > 0, Mensaje(renglones.Count, noRecuperables.Count));
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Joins only the parts that apply; with both counts zero the result is just ".".
    /// </summary>
    private static string Mensaje(int programados, int noRecuperables)
    {
        var trozos = new List<string>();
        if (programados > 0)
            trozos.Add($"Se programaron {programados} sesiones del portal, hasta 3 por día");
        if (noRecuperables > 0)
            trozos.Add($"{noRecuperables} PDF ya no los entrega el SAT y quedan marcados");
        return string.Join("; ", trozos) + ".";
    }

    private async Task<bool> EmpresaActivaAsync(int empresaId, CancellationToken ct) =>
        await _db.Empresas.AnyAsync(e => e.Id == empresaId && e.Activa, ct);

    /// <summary>
    /// Requires the company to be active and to have all three e.firma fields non-null.
    /// </summary>
    private async Task<bool> EfirmaCompletaAsync(int empresaId, CancellationToken ct) =>
        await _db.Empresas.AnyAsync(
            e => e.Id == empresaId && e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null
                 && e.PasswordLlaveCifrada != null, ct);

    /// <summary>
    /// Groups the missing files by (Documento, Ejercicio). Period bounds are null when no item in
    /// the group has a period. Groups are ordered by their Tipo position in
    /// RepartoPrimeraDescarga.OrdenFijo, where a value that is absent gets -1 and sorts first.
    /// Within that, years run newest first, and null years go last through int.MinValue.
    /// </summary>
    private static RevisionRecuperacion Revision(
        IReadOnlyList<PdfFaltante> detalle, bool efirma, bool planVivo)
    {
        var grupos = detalle.GroupBy(d => (d.Documento, d.Ejercicio))
            .Select(g =>
            {
                var periodos = g.Where(d => d.Periodo.HasValue).Select(d => d.Periodo!.Value).ToList();
                return new GrupoRecuperacion(
                    g.Key.Documento, g.Key.Ejercicio, g.Count(),
                    g.Count(d => d.Recuperable), g.Count(d => !d.Recuperable),
                    periodos.Count == 0 ? null : periodos.Min(),
                    periodos.Count == 0 ? null : periodos.Max());
            })
            .OrderBy(g => Array.IndexOf(RepartoPrimeraDescarga.OrdenFijo, g.Tipo))
            .ThenByDescending(g => g.Ejercicio ?? int.MinValue)
            .ToList();
        // For example, 5 missing files with 3 recoverable give totals of 5, 3 and 2.
        var programados = detalle.Count(d => d.Recuperable);
        return new RevisionRecuperacion(grupos, detalle.Count, programados, detalle.Count - programados, efirma, planVivo);
    }

    /// <summary>
    /// Los archivos que hacen de propietario de su documento, con el ejercicio, periodo, mes o fecha
    /// que les da el registro que los usa.
    /// </summary>
    private async Task<Dictionary<int, Dueno>> DuenosAsync(int empresaId, CancellationToken ct)
    {
        // Sources are read in a fixed order and each one writes through the indexer, so when one
        // file has several owners the last source read wins.
        var duenos = new Dictionary<int, Dueno>();
        foreach (var x in await _db.DocumentosDeclaracion.AsNoTracking()
                     .Where(x => x.ArchivoId != null && x.DeclaracionSat!.EmpresaId == empresaId)
                     .Select(x => new { x.ArchivoId, x.DeclaracionSat!.Ejercicio, x.DeclaracionSat.Periodo })
                     .ToListAsync(ct))
        {
            duenos[x.ArchivoId!.Value] = new Dueno(x.Ejercicio, x.Periodo);
        }
        foreach (var x in await _db.AcusesContabilidad.AsNoTracking()
                     .Where(x => x.ArchivoId != null && x.Envio!.EmpresaId == empresaId)
                     .Select(x => new { x.ArchivoId, x.Envio!.Ejercicio })
                     .ToListAsync(ct))
        {
            duenos[x.ArchivoId!.Value] = new Dueno(x.Ejercicio, null);
        }
        foreach (var x in await _db.OpinionesCumplimiento.AsNoTracking()
                     .Where(x => x.ArchivoId != null && x.EmpresaId == empresaId)
                     .Select(x => new { x.ArchivoId, x.Mes })
                     .ToListAsync(ct))
        {
            // Compliance opinions carry only a month, with no year or period.
            duenos[x.ArchivoId!.Value] = new Dueno(null, null, x.Mes);
        }
        var constancias = await _db.ConstanciasFiscales.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId)
            .Select(c => new { c.Id, c.ArchivoId, c.DescargadaUtc })
            .ToListAsync(ct);
        if (constancias.Count > 0)
        {
            // Si hubiera varias, la más reciente es la vigente.
            var vigente = constancias.OrderByDescending(c => c.DescargadaUtc).ThenByDescending(c => c.Id).First().Id;
            foreach (var c in constancias.Where(c => c.ArchivoId.HasValue))
                duenos[c.ArchivoId!.Value] = new Dueno(MasReciente: c.Id == vigente);
        }
        foreach (var n in await _db.NotificacionesBuzon.AsNoTracking()
                     .Where(x => x.EmpresaId == empresaId
                                 && (x.ArchivoAvisoId != null || x.ArchivoActoId != null || x.ArchivoAcuseId != null))
                     .Select(x => new { x.ArchivoAvisoId, x.ArchivoActoId, x.ArchivoAcuseId, x.FechaNotificacion })
                     .ToListAsync(ct))
        {
            // One Dueno instance is shared by up to three file ids of the same notice, all
            // carrying its notification date.
            var dueno = new Dueno(Fecha: n.FechaNotificacion);
            foreach (var id in new[] { n.ArchivoAvisoId, n.ArchivoActoId, n.ArchivoAcuseId })
                if (id is int archivoId)
                    duenos[archivoId] = dueno;
        }
        foreach (var x in await _db.VisorNominaAnual.AsNoTracking()
                     .Where(x => x.EmpresaId == empresaId && x.ArchivoDetalleMensualId != null)
                     .Select(x => new { x.ArchivoDetalleMensualId, x.Ejercicio })
                     .ToListAsync(ct))
        {
            duenos[x.ArchivoDetalleMensualId!.Value] = new Dueno(x.Ejercicio, null);
        }
        return duenos;
    }

    /// <summary>
    /// Los archivos vigentes de la empresa que ya no están en el almacén, clasificados según su dueño
    /// y el plazo de conservación de PDF configurado.
    /// </summary>
    private async Task<List<PdfFaltante>> DetalleAsync(int empresaId, CancellationToken ct)
    {
        // Files already deleted for expiry or already marked unavailable are excluded here and
        // again in ProgramarAsync.
        var archivos = await _db.ArchivosAlmacen.AsNoTracking()
            .Where(a => a.EmpresaId == empresaId && a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
            .Select(a => new { a.Id, a.Tipo, a.Carpeta, a.RutaRelativa })
            .ToListAsync(ct);

        var faltaron = new List<(int Id, TipoArchivoAlmacen Tipo, string Carpeta)>();
        // Existence is checked one file at a time, one awaited store call per row.
        foreach (var a in archivos)
            if (!(await _almacen.ExisteAsync(a.RutaRelativa, ct)))
                faltaron.Add((a.Id, a.Tipo, a.Carpeta));
        // Returning early skips the owner queries and the configuration read.
        if (faltaron.Count == 0)
            return [];

        var duenos = await DuenosAsync(empresaId, ct);
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Today and the month key are taken in Mexico time rather than UTC.
        var hoy = DateOnly.FromDateTime(DescargaXML.Core.PortalSat.HoraMexico.DesdeUtc(ahora));
        var mesActual = DescargaXML.Core.PortalSat.HoraMexico.ClaveMes(ahora);

        // Reads the configuration row with Id 1; a missing row or a null value leaves no retention
        // limit.
        var mesesPdfSat = await _db.ConfiguracionesJob.AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.MesesConservarPdf)
            .FirstOrDefaultAsync(ct);
        // Counts back from the first day of the current month. For example, a day in May with 6
        // configured months gives November 1 of the previous year.
        DateOnly? limitePlazo = mesesPdfSat is null ? null : new DateOnly(hoy.Year, hoy.Month, 1).AddMonths(-mesesPdfSat.Value);

        return faltaron.Select(f =>
        {
            // A file with no owner record is classified with a null dueno.
            duenos.TryGetValue(f.Id, out var dueno);
            return Clasificar(f.Id, f.Tipo, f.Carpeta, dueno, hoy, mesActual, limitePlazo);
        }).ToList();
    }

    /// <summary>
    /// Quita los registros que apuntan a los archivos que se van a volver a pedir: los documentos de
    /// declaración y los acuses de contabilidad se borran; en el resto sólo se suelta la referencia.
    /// </summary>
    private async Task SoltarAsync(int empresaId, HashSet<int> aSoltar, CancellationToken ct)
    {
        // An empty set skips all queries and the save.
        if (aSoltar.Count == 0)
            return;

        // Declaration documents and accounting receipts are deleted outright; the other sources
        // only have their reference set to null.
        foreach (var x in await _db.DocumentosDeclaracion
                     .Where(x => x.ArchivoId != null && x.DeclaracionSat!.EmpresaId == empresaId)
                     .ToListAsync(ct))
            if (aSoltar.Contains(x.ArchivoId!.Value))
                _db.DocumentosDeclaracion.Remove(x);

        foreach (var x in await _db.AcusesContabilidad
                     .Where(x => x.ArchivoId != null && x.Envio!.EmpresaId == empresaId)
                     .ToListAsync(ct))
            if (aSoltar.Contains(x.ArchivoId!.Value))
                _db.AcusesContabilidad.Remove(x);

        foreach (var x in await _db.OpinionesCumplimiento
                     .Where(x => x.EmpresaId == empresaId && x.ArchivoId != null)
                     .ToListAsync(ct))
            if (aSoltar.Contains(x.ArchivoId!.Value))
                x.ArchivoId = null;

        foreach (var x in await _db.ConstanciasFiscales
                     .Where(x => x.EmpresaId == empresaId && x.ArchivoId != null)
                     .ToListAsync(ct))
            if (aSoltar.Contains(x.ArchivoId!.Value))
                x.ArchivoId = null;

        foreach (var x in await _db.NotificacionesBuzon
                     .Where(x => x.EmpresaId == empresaId
                                 && (x.ArchivoAvisoId != null || x.ArchivoActoId != null || x.ArchivoAcuseId != null))
                     .ToListAsync(ct))
        {
            // Each of the three references is checked on its own, so a notice can lose one file
            // and keep the others.
            if (x.ArchivoAvisoId is int aviso && aSoltar.Contains(aviso))
                x.ArchivoAvisoId = null;
            if (x.ArchivoActoId is int acto && aSoltar.Contains(acto))
                x.ArchivoActoId = null;
            if (x.ArchivoAcuseId is int acuse && aSoltar.Contains(acuse))
                x.ArchivoAcuseId = null;
        }

        foreach (var x in await _db.VisorNominaAnual
                     .Where(x => x.EmpresaId == empresaId && x.ArchivoDetalleMensualId != null)
                     .ToListAsync(ct))
            if (aSoltar.Contains(x.ArchivoDetalleMensualId!.Value))
                x.ArchivoDetalleMensualId = null;

        // A single save covers every deletion and nulled reference above.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every field is optional; each source fills only the ones it has, such as year and period,
    /// only the month, only the date, or only MasReciente.
    /// </summary>
    private sealed record Dueno(int? Ejercicio = null, int? Periodo = null, int? Mes = null, DateOnly? Fecha = null, bool MasReciente = false);
}
