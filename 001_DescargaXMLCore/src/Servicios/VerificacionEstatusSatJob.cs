/*
 * Checks stored CFDI against the SAT one at a time and records cancellations. ProcesarAsync picks
 * up to TopePorCorrida non-cancelled documents of active companies, dated from January 1 of the
 * previous year. It queries IConsultaEstatusSat for each and hands the outcome to
 * AplicarResultadoAsync or RegistrarFalloConsultaAsync, which add log rows through Registrar.
 * Changes are saved every 50 documents, and the run stops early after too many consecutive errors
 * or "not found" answers. Companies with a detected cancellation are gathered during the run and
 * passed to pending reevaluation when EjecutarAsync ends.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Job nocturno de estatus SAT (Hangfire).
/// Recorre CFDI no cancelados desde el 1 de enero del año anterior, de empresas
/// activas, y consulta el SAT uno por uno con pausa configurable.
/// Guarda por lotes y libera el tracking.
/// </summary>
public sealed class VerificacionEstatusSatJob
{
    /// <summary>
    /// Every 50 processed documents the changes are saved and the change tracker is cleared, so
    /// tracked entities do not pile up over a long run.
    /// </summary>
    private const int TamanoLoteGuardado = 50;
    private const int FallosConsecutivosParaDetener = 5;
    private const int NoEncontradosConsecutivosParaDetener = 20;

    private readonly AppDbContext _db;
    private readonly IConsultaEstatusSat _consulta;
    private readonly OpcionesEstatusSat _opciones;
    private readonly TimeProvider _reloj;
    private readonly DescargaXML.Core.Pendientes.IAvisoPendientes? _avisoPendientes;

    /// <summary>
    /// Filled by AplicarResultadoAsync when it marks a CFDI cancelled and read in EjecutarAsync;
    /// being a set, each company id appears once however many of its documents were cancelled.
    /// </summary>
    private readonly HashSet<int> _empresasConCancelacion = new();

    public VerificacionEstatusSatJob(AppDbContext db,
                                     IConsultaEstatusSat consulta,
                                     IOptions<OpcionesEstatusSat> opciones,
                                     TimeProvider reloj,
                                     DescargaXML.Core.Pendientes.IAvisoPendientes? avisoPendientes = null)
    {
        _avisoPendientes = avisoPendientes;
        _db = db;
        _consulta = consulta;
        _opciones = opciones.Value;
        _reloj = reloj;
    }

    // Sin reintentos automáticos
    [Hangfire.DisableConcurrentExecution(timeoutInSeconds: 60)]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        try
        {
            await ProcesarAsync(ct);
        }
        finally
        {
            // La reevaluación de pendientes de las empresas con cancelaciones
            // detectadas corre aquí, al terminar la pasada.
            if (_empresasConCancelacion.Count > 0)
            {
                // Sits in finally, so cancellations found before an exception or cancellation
                // still trigger reevaluation; without an IAvisoPendientes nothing happens.
                _avisoPendientes?.Reevaluar(
                    _empresasConCancelacion.ToArray(),
                    DescargaXML.Core.Dominio.FuentePendientes.CancelacionesTardias
                    | DescargaXML.Core.Dominio.FuentePendientes.Anticipos
                    | DescargaXML.Core.Dominio.FuentePendientes.IngresosDeclarados
                    | DescargaXML.Core.Dominio.FuentePendientes.Ieps);
            }
        }
    }

    private async Task ProcesarAsync(CancellationToken ct)
    {
        // If the current UTC year is N, the cutoff is January 1 of N-1.
        var inicio = new DateTime(_reloj.GetUtcNow().UtcDateTime.Year - 1, 1, 1);
        // Never-tried documents sort first (key 0), then the oldest attempt, then Id as a
        // tiebreak, so successive runs rotate through a backlog larger than TopePorCorrida; the
        // projection loads only the columns the query needs.
        var pendientes = await _db.Cfdis
            .Where(c => !c.EsCancelado && c.Fecha >= inicio && c.Empresa.Activa)
            .OrderBy(c => c.EstatusSatIntentoUtc == null ? 0 : 1)   // nunca intentados primero
            .ThenBy(c => c.EstatusSatIntentoUtc)
            .ThenBy(c => c.Id)
            .Take(_opciones.TopePorCorrida)
            .Select(c => new Candidato(c.Id, c.RfcEmisor, c.RfcReceptor, c.Total, c.Uuid))
            .ToListAsync(ct);

        // A successful query resets fallosConsecutivos, but noEncontradosConsecutivos resets only
        // on a successful non-NoEncontrado answer, so errors in between leave it unchanged.
        var fallosConsecutivos = 0;
        var noEncontradosConsecutivos = 0;
        var procesados = 0;

        foreach (var cfdi in pendientes)
        {
            ResultadoConsultaSat? resultado = null;
            Exception? fallo = null;
            // The filter catches everything except a cancellation of this run's own token, which
            // propagates and skips the final save.
            try
            {
                resultado = await _consulta.ConsultarAsync(cfdi.RfcEmisor, cfdi.RfcReceptor, cfdi.Total, cfdi.Uuid, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                fallo = ex;
            }

            procesados++;

            if (fallo == null)
            {
                fallosConsecutivos = 0;
                // resultado is assigned only when the call returned without throwing.
                await AplicarResultadoAsync(cfdi.Id, resultado!, ct);

                if (resultado!.Estado == EstadoSat.NoEncontrado)
                {
                    noEncontradosConsecutivos++;
                    if (noEncontradosConsecutivos >= NoEncontradosConsecutivosParaDetener)
                    {
                        // The stop message is saved explicitly because returning skips the batch
                        // and final saves.
                        RegistrarDetencion(
                            $"El SAT respondió 'No encontrado' a {NoEncontradosConsecutivosParaDetener} consultas " +
                            "seguidas; se detiene la corrida (posible cambio de formato o falla del SAT).");
                        await _db.SaveChangesAsync(ct);
                        return;
                    }
                }
                else
                {
                    noEncontradosConsecutivos = 0;
                }
            }
            else
            {
                await RegistrarFalloConsultaAsync(cfdi.Id, cfdi.Uuid, fallo, ct);
                fallosConsecutivos++;
                if (fallosConsecutivos >= FallosConsecutivosParaDetener)
                {
                    RegistrarDetencion(
                        $"SAT sin respuesta; se reintenta mañana ({fallo.GetType().Name}: {fallo.Message}).");
                    await _db.SaveChangesAsync(ct);
                    return;
                }
            }

            // With 120 documents, saves happen after the 50th and 100th, and the last 20 are saved
            // after the loop.
            if (procesados % TamanoLoteGuardado == 0)
            {
                await _db.SaveChangesAsync(ct);
                _db.ChangeTracker.Clear();
            }

            // The pause spaces out SAT queries and observes ct, so cancellation interrupts it.
            if (_opciones.PausaMs > 0)
                await Task.Delay(_opciones.PausaMs, ct);
        }

        await _db.SaveChangesAsync(ct);
    }

    private async Task AplicarResultadoAsync(int cfdiId, ResultadoConsultaSat resultado, CancellationToken ct)
    {
        // The candidate list is a projection, so the tracked entity is read again by id; a row
        // gone meanwhile is skipped silently.
        var cfdi = await _db.Cfdis.FirstOrDefaultAsync(c => c.Id == cfdiId, ct);
        if (cfdi == null) return;

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Every outcome sets the attempt time, which moves the document behind untried and older
        // ones in the next run's order.
        cfdi.EstatusSatIntentoUtc = ahora;

        // Nunca se "desmarca" un cancelado
        if (cfdi.EsCancelado)
        {
            cfdi.EstatusSatRevisadoUtc = ahora;
            return;
        }

        switch (resultado.Estado)
        {
            case EstadoSat.Cancelado:
                cfdi.EsCancelado = true;
                cfdi.FechaDeteccionCancelacionUtc = ahora;
                cfdi.EstatusSatRevisadoUtc = ahora;
                _empresasConCancelacion.Add(cfdi.EmpresaId);
                Registrar(cfdi, true, $"UUID {cfdi.Uuid}: el SAT reporta el CFDI cancelado.");
                break;

            case EstadoSat.NoEncontrado:
                cfdi.EstatusSatRevisadoUtc = ahora;
                Registrar(cfdi, false,
                    $"UUID {cfdi.Uuid}: el SAT no reconoce el CFDI (CodigoEstatus: {resultado.CodigoEstatus ?? "(vacío)"}).");
                break;

            // Vigente and any unrecognized state only record the review time.
            case EstadoSat.Vigente:
            default:
                cfdi.EstatusSatRevisadoUtc = ahora;
                break;
        }
    }

    /// <summary>
    /// Only the attempt time and a log row are set, leaving the review time unchanged. Errors here
    /// are swallowed unless ct was cancelled, and the caller still counts the failure.
    /// </summary>
    private async Task RegistrarFalloConsultaAsync(int cfdiId, string uuid, Exception fallo, CancellationToken ct)
    {
        try
        {
            var cfdi = await _db.Cfdis.FirstOrDefaultAsync(c => c.Id == cfdiId, ct);
            if (cfdi == null) return;
            cfdi.EstatusSatIntentoUtc = _reloj.GetUtcNow().UtcDateTime;
            Registrar(cfdi, false, $"UUID {uuid}: error al consultar el SAT: {fallo.Message}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // El registro del fallo no debe tumbar la corrida
        }
    }

    /// <summary>
    /// The log row links company, document and download batch; it is written with the next
    /// SaveChangesAsync in ProcesarAsync.
    /// </summary>
    private void Registrar(CfdiDescargado cfdi, bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
            EmpresaId = cfdi.EmpresaId,
            CfdiDescargadoId = cfdi.Id,
            LoteDescargaId = cfdi.LoteDescargaId,
            Tipo = TipoEvento.EstatusSat,
            Exito = exito,
            Mensaje = Recortar(mensaje)
        });
    }

    /// <summary>
    /// Run-level entry with no company or document ids.
    /// </summary>
    private void RegistrarDetencion(string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.EstatusSat,
            Exito = false,
            Mensaje = Recortar(mensaje)
        });
    }

    /// <summary>
    /// Messages longer than 4000 characters keep only their first 4000; a 4500-character message
    /// becomes 4000.
    /// </summary>
    private static string Recortar(string mensaje) =>
        mensaje.Length > 4000 ? mensaje[..4000] : mensaje;

    /// <summary>
    /// Carries just what the SAT query needs plus the Id used to find the row again.
    /// </summary>
    private sealed record Candidato(int Id, string RfcEmisor, string RfcReceptor, decimal Total, string Uuid);
}
