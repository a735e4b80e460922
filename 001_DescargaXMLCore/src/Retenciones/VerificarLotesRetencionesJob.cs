using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Una corrida resuelve lo que tenga en cola: verifica las solicitudes en el SAT, baja los paquetes
/// de las que terminaron y carga a DALRIREN lo que sigue pendiente.
/// </summary>
public sealed class VerificarLotesRetencionesJob
{
    /// <summary>Mensaje de un lote que no se puede partir porque se pidió un solo día entero.</summary>
    public const string MensajeTopeDia = "Más de 2000 retenciones en un día; requiere revisión manual.";

    private readonly AppDbContext _db;
    private readonly VerificadorRetenciones _verificador;
    private readonly DescargadorRetenciones _descargador;
    private readonly CargadorRetencionesAdd _cargador;
    private readonly SolicitanteRetenciones _solicitante;
    private readonly OpcionesVerificarLotes _opciones;
    private readonly TimeProvider _reloj;

    public VerificarLotesRetencionesJob(
        AppDbContext db,
        VerificadorRetenciones verificador,
        DescargadorRetenciones descargador,
        CargadorRetencionesAdd cargador,
        SolicitanteRetenciones solicitante,
        IOptions<OpcionesVerificarLotes> opciones,
        TimeProvider reloj)
    {
        _db = db;
        _verificador = verificador;
        _descargador = descargador;
        _cargador = cargador;
        _solicitante = solicitante;
        _opciones = opciones.Value;
        _reloj = reloj;
    }

    /// <summary>
    /// Un error en un lote no frena la corrida; la cola se lee otra vez en la siguiente,
    /// así que lo que no se alcanzó se retoma después.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 14 * 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // A Solicitado batch created before this cutoff stops being queried. Example: with
        // DiasSinRespuesta = 7, a batch created 8 days ago becomes SinRespuestaSat.
        var antes = _reloj.GetUtcNow().UtcDateTime.AddDays(-_opciones.DiasSinRespuesta);

        // Only scalars are projected, so the context tracks no batch here. Each step loads its own
        // copy.
        var lotes = await _db.LotesRetenciones
            .Where(l => l.Estado == EstadoLote.Solicitado || l.Estado == EstadoLote.Listo)
            // Una solicitud sin id o un paquete sin id nunca va a descargarse.
            .Where(l => l.Estado == EstadoLote.Solicitado ? l.IdSolicitudSat != null : l.IdsPaquetesSat != null)
            .Select(l => new { l.Id, l.EmpresaId, l.Estado, l.CreadoUtc })
            .ToListAsync(ct);

        foreach (var l in lotes)
        {
            try
            {
                await ProcesarAsync(l.Id, l.EmpresaId, l.Estado, l.CreadoUtc < antes, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Discards whatever the failed batch left half-changed, so saving the log entry
                // does not persist it.
                _db.ChangeTracker.Clear();
                RegistroRetenciones.LogEmpresa(_db, l.EmpresaId, l.Id, TipoEvento.Sistema, false,
                    $"Error procesando el lote {l.Id}: {ex.Message}");
                await _db.SaveChangesAsync(ct);
            }
        }
    }

    private async Task ProcesarAsync(
        int loteId, int empresaId, EstadoLote estado, bool sinRespuesta, CancellationToken ct)
    {
        if (estado == EstadoLote.Solicitado)
        {
            if (sinRespuesta)
            {
                await MarcarSinRespuestaAsync(loteId, ct);
                return;
            }

            var lote = await _verificador.VerificarAsync(loteId, ct);
            if (lote.Estado == EstadoLote.Error
                && (lote.UltimoError?.StartsWith(VerificadorRetenciones.TopeTamano, StringComparison.Ordinal) ?? false))
            {
                // The oversized batch stays in Error. Its two halves are created as new batches
                // and sent immediately.
                await ParticionarAsync(lote, ct);
                return;
            }

            // Batches already Listo from a previous run skip verification and go straight to
            // download.
            if (lote.Estado != EstadoLote.Listo) return;
        }

        await _descargador.DescargarAsync(loteId, ct);
        await CargarPendientesAsync(loteId, empresaId, ct);
    }

    private async Task MarcarSinRespuestaAsync(int loteId, CancellationToken ct)
    {
        var lote = await _db.LotesRetenciones.FirstAsync(l => l.Id == loteId, ct);
        var motivo = $"El SAT no respondió en {_opciones.DiasSinRespuesta} días; se dejó de consultar.";
        lote.Estado = EstadoLote.SinRespuestaSat;
        lote.UltimoError = motivo;
        RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false, motivo);
        await _db.SaveChangesAsync(ct);
    }

    private async Task ParticionarAsync(LoteRetenciones lote, CancellationToken ct)
    {
        // A single day cannot be split. The batch stays in Error with this message and is not
        // retried automatically.
        if (lote.FechaInicio.Date == lote.FechaFin.Date)
        {
            lote.UltimoError = RegistroRetenciones.Recortar(MensajeTopeDia);
            RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false, MensajeTopeDia);
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Integer halving: from Jan 1 to Jan 10 the gap is 9 days, 9/2 = 4, so the split point is
        // Jan 5. The halves are Jan 1 (original time) to Jan 5 23:59:59, and Jan 6 00:00 to Jan 10
        // (original time). They share no second.
        var mitad = lote.FechaInicio.Date.AddDays((lote.FechaFin.Date - lote.FechaInicio.Date).Days / 2);

        await _solicitante.SolicitarAsync(
            lote.EmpresaId, lote.FechaInicio, mitad.AddDays(1).AddSeconds(-1),
            lote.Tipo, lote.FiltroEstadoComprobante, lote.Origen, ct);

        await _solicitante.SolicitarAsync(
            lote.EmpresaId, mitad.AddDays(1), lote.FechaFin,
            lote.Tipo, lote.FiltroEstadoComprobante, lote.Origen, ct);
    }

    /// <summary>
    /// Carga a DALRIREN lo que quedó baja estando listo el lote. Si esta corrida se cae después de
    /// bajar y antes de cargar, los paquetes ya están en la base y la próxima los termina de cargar.
    /// </summary>
    private async Task CargarPendientesAsync(int loteId, int empresaId, CancellationToken ct)
    {
        // Receipts in ErrorCargaDalriren are retried along with those just downloaded. Cancelled
        // receipts and companies without a DALRIREN guid are skipped.
        var idsCfdi = await _db.Retenciones
            .Where(r => r.LoteRetencionesId == loteId
                        && (r.EstadoCarga == EstadoCfdi.Descargado || r.EstadoCarga == EstadoCfdi.ErrorCargaDalriren)
                        && !r.EsCancelada
                        && r.Empresa.GuidEmpresaDalriren != "")
            .Select(r => r.Id)
            .ToListAsync(ct);

        foreach (var id in idsCfdi)
        {
            try
            {
                await _cargador.CargarAsync(id, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Clears the failed receipt's tracked changes so one failure does not leak into
                // the others or into the log save.
                _db.ChangeTracker.Clear();
                RegistroRetenciones.LogEmpresa(_db, empresaId, loteId, TipoEvento.CargaDalriren, false,
                    $"No se pudo cargar la retención {id} del lote {loteId}: {ex.Message}");
                await _db.SaveChangesAsync(ct);
            }
        }
    }
}
