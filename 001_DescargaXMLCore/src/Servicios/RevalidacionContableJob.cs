using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Hangfire;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Trabajo de Hangfire que revisa por lotes qué CFDI y retenciones quedaron
/// indexados en el ADD y los marca como confirmados o los vuelve a cargar.
/// </summary>
public sealed class RevalidacionContableJob
{
    public const int TamanoLote = 500;
    public const string MotivoRepeticion = "Repetición por cambios durante la revalidación";

    /// <summary>
    /// Tiempo durante el cual un documento recién confirmado en DALRIREN que aún
    /// no aparece en el ADD no se da por no cargado: el ADD puede no haberlo
    /// indexado todavía.
    /// </summary>
    public static readonly TimeSpan GraciaIndexado = TimeSpan.FromMinutes(30);

    private readonly AppDbContext _db;
    private readonly IBasesContablesEmpresa _bases;
    private readonly ILectorAdd _lectorAdd;
    private readonly IBackgroundJobClient _jobs;
    private readonly DescargaXML.Core.Pendientes.IAvisoPendientes? _avisoPendientes;
    private readonly TimeProvider _reloj;

    public RevalidacionContableJob(AppDbContext db, IBasesContablesEmpresa bases, ILectorAdd lectorAdd,
        IBackgroundJobClient jobs, DescargaXML.Core.Pendientes.IAvisoPendientes? avisoPendientes = null,
        TimeProvider? reloj = null)
    {
        _db = db;
        _bases = bases;
        _lectorAdd = lectorAdd;
        _jobs = jobs;
        _avisoPendientes = avisoPendientes;
        _reloj = reloj ?? TimeProvider.System;
    }

    public async Task EjecutarAsync(int revalidacionId, CancellationToken ct = default)
    {
        var rev = await _db.RevalidacionesContables.FirstOrDefaultAsync(r => r.Id == revalidacionId, ct);
        // Unknown or already finished runs are no-ops, so a duplicate execution of the job changes
        // nothing.
        if (rev == null || rev.TerminadaUtc != null) return;

        // Si entretanto se programó la eliminación de la empresa, no se revisa.
        if (await ServicioEliminacionEmpresa.HayEliminacionVigenteAsync(_db, rev.EmpresaId, _reloj.GetUtcNow().UtcDateTime, ct))
        {
            rev.TerminadaUtc = _reloj.GetUtcNow().UtcDateTime;
            rev.Error = "La empresa se está eliminando; no se revisó.";
            // The repeat flag is cleared here because this path bypasses CerrarAsync, so no
            // follow-up run is created for a company being deleted.
            rev.RepetirAlTerminar = false;
            await _db.SaveChangesAsync(ct);
            return;
        }

        rev.IniciadaUtc = _reloj.GetUtcNow().UtcDateTime;
        await _db.SaveChangesAsync(ct);

        var avisos = new List<string>();
        string? error = null;
        var cancelada = false;
        try
        {
            var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == rev.EmpresaId, ct)
                          ?? throw new InvalidOperationException("No existe la empresa.");
            await _bases.ObtenerAsync(empresa, ct, true);

            // Companies without an ADD still close the run with zero counts and still reevaluate
            // their pending items.
            if (empresa.TieneAdd)
            {
                await RevisarCfdiAsync(rev, empresa, avisos, ct);
                await RevisarRetencionesAsync(rev, empresa, avisos, ct);
            }
            // Un cambio masivo de estados puede cerrar (o reabrir) pendientes.
            _avisoPendientes?.Reevaluar(new[] { empresa.Id }, FuentePendientes.Contabilizacion);
        }
        catch (OperationCanceledException) { cancelada = true; throw; }
        catch (Exception ex)
        {
            // Other failures are stored on the run and the job itself ends normally.
            error = "No se pudo completar la revisión del ADD: " + ex.Message;
        }
        finally
        {
            // A cancelled run is not closed and keeps TerminadaUtc null. A later execution with
            // the same id therefore runs again instead of returning early.
            if (!cancelada) await CerrarAsync(revalidacionId, error, avisos);
        }
    }

    /// <summary>
    /// Cierra la corrida y, si se pidió repetirla, crea y encola la siguiente.
    /// </summary>
    private async Task CerrarAsync(int revalidacionId, string? error, List<string> avisos)
    {
        // Clearing the tracker and reloading reads the row as it stands now, so a repeat request
        // saved while this run was working is seen. It also drops unsaved changes from a failed
        // step so they are not saved again.
        _db.ChangeTracker.Clear();

        var rev = await _db.RevalidacionesContables.FirstAsync(r => r.Id == revalidacionId);
        rev.Error = error == null ? null : Recortar(error);
        rev.Avisos = avisos.Count == 0 ? null : Recortar(string.Join("\n", avisos));
        rev.TerminadaUtc = _reloj.GetUtcNow().UtcDateTime;
        // The repeat flag is consumed here, so each request produces at most one follow-up run.
        var repetir = rev.RepetirAlTerminar;
        rev.RepetirAlTerminar = false;
        RevalidacionContable? siguiente = null;
        if (repetir)
        {
            // El momento de la solicitud es el del cierre de la anterior.
            siguiente = new RevalidacionContable
            {
                EmpresaId = rev.EmpresaId,
                Motivo = MotivoRepeticion,
                SolicitadaUtc = rev.TerminadaUtc.Value,
                SolicitadaPorUsuarioId = rev.SolicitadaPorUsuarioId
            };
            _db.RevalidacionesContables.Add(siguiente);
        }
        // El trabajo se programa después de guardar, cuando ya existe el Id.
        await _db.SaveChangesAsync();
        if (siguiente != null)
        {
            var nuevoId = siguiente.Id;
            _jobs.Enqueue<RevalidacionContableJob>(j => j.EjecutarAsync(nuevoId, CancellationToken.None));
        }
    }

    private async Task RevisarCfdiAsync(RevalidacionContable rev, Empresa empresa, List<string> avisos, CancellationToken ct)
    {
        var guid = empresa.GuidEmpresaDalriren!;
        var revisados = 0; var estaban = 0; var porSubir = 0; var ultimoId = 0; var sinIndexar = 0;
        while (true)
        {
            var lote = await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresa.Id
                            && c.Id > ultimoId
                            && c.RutaArchivo != null
                            && c.Estado == EstadoCfdi.CargadoDalriren)
                .OrderBy(c => c.Id)
                .Take(TamanoLote)
                .Select(c => new { c.Id, c.Uuid, c.Estado, c.CargadoDalrirenUtc })
                .ToListAsync(ct);
            if (lote.Count == 0) break;

            // Paging continues by Id rather than by offset. Rows reset to Descargado leave the
            // filter, so an offset would skip rows.
            ultimoId = lote[^1].Id;
            var encontrados = await _lectorAdd.BuscarVariosPorUuidAsync(guid, lote.Select(c => c.Uuid).ToList(), ct);
            // UUIDs are trimmed and upper-cased before matching, because that is how the lookup
            // result is keyed here.
            var estan = lote.Where(c => encontrados.ContainsKey(c.Uuid.Trim().ToUpperInvariant())).Select(c => c.Id).ToList();
            // Los CFDI recién confirmados en DALRIREN pero aún no indexados no se
            // dan por no cargados: quedan así hasta que el ADD los indexe.
            DateTime ahora = _reloj.GetUtcNow().UtcDateTime;
            // Only CargadoDalriren rows with a timestamp get the grace period. For example, at 12:00 a
            // row confirmed at 11:40 is kept, because that is after 11:30, while one confirmed at
            // 11:25 is reset.
            var estanHastaIndexar = lote
                .Where(c => !estan.Contains(c.Id) && c.Estado == EstadoCfdi.CargadoDalriren)
                .Where(c => c.CargadoDalrirenUtc.HasValue && c.CargadoDalrirenUtc.Value > ahora - GraciaIndexado)
                .Select(c => c.Id)
                .ToList();
            // Each Id ends up in exactly one of estan, estanHastaIndexar or faltan.
            var faltan = lote.Select(c => c.Id).Except(estan).Except(estanHastaIndexar).ToList();
            sinIndexar += estanHastaIndexar.Count;

            // Los que ya están en el ADD quedan como cargados en DALRIREN.
            if (estan.Count > 0)
                await _db.Cfdis.Where(c => estan.Contains(c.Id))
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(c => c.Estado, EstadoCfdi.CargadoDalriren)
                        .SetProperty(c => c.EstatusAdd, (string?)null)
                        .SetProperty(c => c.CargadoDalrirenUtc, c => c.CargadoDalrirenUtc ?? ahora), ct);
            // Los que faltan vuelven a descargados y se encolan para cargarse.
            if (faltan.Count > 0)
            {
                var carFal = _db.Cfdis;
                await carFal.Where(c => faltan.Contains(c.Id))
                    .ExecuteUpdateAsync(s => s
                        .SetProperty(c => c.Estado, EstadoCfdi.Descargado)
                        .SetProperty(c => c.EstatusAdd, (string?)null), ct);
                // The loads are enqueued after the reset has been written, one job per missing
                // CFDI.
                foreach (var cfdiId in faltan)
                    _jobs.Enqueue<CargadorDalriren>(cargador => cargador.CargarAsync(cfdiId, CancellationToken.None));
            }

            revisados += lote.Count; estaban += estan.Count; porSubir += faltan.Count;
            rev.CfdiRevisados = revisados; rev.CfdiYaEstaban = estaban; rev.CfdiPorSubir = porSubir;
            // This saves only the counters on the tracked run. The state changes were already
            // committed by ExecuteUpdateAsync, so earlier batches stay updated if a later one
            // fails.
            await _db.SaveChangesAsync(ct);
        }

        if (sinIndexar > 0)
            avisos.Add($"{sinIndexar} CFDI cargados hace menos de {(int)GraciaIndexado.TotalMinutes} minutos aún no aparecen en el ADD; se dejaron como cargados.");

        var sinXml = await _db.Cfdis.AsNoTracking()
            .CountAsync(c => c.EmpresaId == empresa.Id && c.RutaArchivo == null
                             && c.Estado == EstadoCfdi.CargadoDalriren, ct);
        if (sinXml > 0)
            avisos.Add($"{sinXml} CFDI sin XML descargado no se revisaron.");
    }

    private async Task RevisarRetencionesAsync(RevalidacionContable rev, Empresa empresa, List<string> avisos, CancellationToken ct)
    {
        var guid = empresa.GuidEmpresaDalriren!;
        var revisadas = 0; var estaban = 0; var porSubir = 0; var ultimoId = 0; var sinIndexar = 0;
        try
        {
            while (true)
            {
                var lote = await _db.Retenciones.AsNoTracking()
                    .Where(r => r.EmpresaId == empresa.Id
                                && r.Id > ultimoId
                                && r.RutaArchivo != ""
                                && r.EstadoCarga == EstadoCfdi.CargadoDalriren)
                    .OrderBy(r => r.Id)
                    .Take(TamanoLote)
                    .Select(r => new
                    {
                        r.Id,
                        r.Uuid,
                        r.EsCancelada,
                        r.EstadoCarga,
                        r.CargadoAddUtc
                    })
                    .ToListAsync(ct);
                if (lote.Count == 0) break;

                ultimoId = lote[^1].Id;
                var encontrados = await _lectorAdd.BuscarRetencionesPorUuidAsync(guid, lote.Select(r => r.Uuid).ToList(), ct);
                // Mismo trato que en CFDI: las que están en el ADD quedan como
                // cargadas y las que faltan vuelven a cargarse.
                var ahora = _reloj.GetUtcNow().UtcDateTime;
                foreach (var retencion in lote)
                {
                    if (encontrados.TryGetValue(retencion.Uuid.Trim().ToUpperInvariant(), out var doc))
                    {
                        await _db.Retenciones
                            .Where(x => x.Id == retencion.Id)
                            .ExecuteUpdateAsync(s => s
                                .SetProperty(x => x.EstadoCarga, EstadoCfdi.CargadoDalriren)
                                .SetProperty(x => x.GuidDocumentAdd, doc.GuidDocument)
                                .SetProperty(x => x.CargadoAddUtc, x => x.CargadoAddUtc ?? ahora), ct);
                        estaban++;
                        continue;
                    }
                    // Una cargada hace menos de 30 min puede no estar indexada
                    // aún en el ADD: no se da por no cargada todavía.
                    if (retencion.EstadoCarga == EstadoCfdi.CargadoDalriren &&
                        retencion.CargadoAddUtc.HasValue &&
                        retencion.CargadoAddUtc.Value > ahora - GraciaIndexado)
                    {
                        sinIndexar++;
                        continue;
                    }

                    await _db.Retenciones
                        .Where(x => x.Id == retencion.Id)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(x => x.EstadoCarga, EstadoCfdi.Descargado)
                            .SetProperty(x => x.GuidDocumentAdd, (string?)null), ct);
                    // A cancelled retention is reset but not enqueued and not counted in porSubir.
                    if (!retencion.EsCancelada)
                    {
                        _jobs.Enqueue<DescargaXML.Core.Retenciones.CargadorRetencionesAdd>(
                            cargador => cargador.CargarAsync(retencion.Id, CancellationToken.None));
                        porSubir++;
                    }
                }

                revisadas += lote.Count;
                rev.RetencionesRevisadas = revisadas;
                rev.RetencionesYaEstaban = estaban;
                rev.RetencionesPorSubir = porSubir;
                await _db.SaveChangesAsync(ct);
            }
        }
        catch (BaseAddNoDisponibleException)
        {
            avisos.Add("No existe la base de retenciones del ADD; las retenciones quedan pendientes.");
        }

        // This warning is still added after the missing-base warning when earlier batches spared
        // rows.
        if (sinIndexar > 0)
            avisos.Add($"{sinIndexar} retenciones cargadas hace menos de {(int)GraciaIndexado.TotalMinutes} minutos aún no aparecen en el ADD; se dejaron como cargadas.");
    }

    /// <summary>
    /// Text is capped at 4000 characters, so a 4500-character error keeps only its first 4000.
    /// </summary>
    private static string Recortar(string texto)
        => texto.Length <= 4000 ? texto : texto[..4000];
}
