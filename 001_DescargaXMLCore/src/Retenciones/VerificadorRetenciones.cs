/*
 * Asks the SAT about a lote that is in Solicitado and turns the answer into its next state.
 * Terminada leads to Listo with the package ids; SinInformacion leads to Completado; a size
 * overflow or a rejection leads to Error. A size overflow is marked with the TopeTamano prefix so
 * the caller can split the period. Quota exhaustion, a still-pending answer and exceptions other
 * than cancellation leave the lote in Solicitado and only record the error or log the attempt, so
 * the next run asks again.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>Estado de una solicitud en el SAT: Solicitado → Listo, Completado o Error.</summary>
public sealed class VerificadorRetenciones
{
    /// <summary>Prefijo del mensaje que marca un error como reparable: partir la solicitud.</summary>
    public const string TopeTamano = "TOPE_TAMANO:";

    private readonly AppDbContext _db;
    private readonly ISatRetencionesClient _cliente;
    private readonly ISecretProtector _protector;

    public VerificadorRetenciones(
        AppDbContext db, ISatRetencionesClient cliente, ISecretProtector protector)
    {
        _db = db;
        _cliente = cliente;
        _protector = protector;
    }

    public async Task<LoteRetenciones> VerificarAsync(int loteId, CancellationToken ct)
    {
        // Empresa is loaded with the lote because the credentials and the RFC are read from it.
        var lote = await _db.LotesRetenciones.Include(l => l.Empresa).FirstAsync(l => l.Id == loteId, ct);
        // Lotes in any other state come back as they are, with no SAT call and no save.
        if (lote.Estado != EstadoLote.Solicitado) return lote;

        try
        {
            var resultado = await _cliente.VerificarAsync(
                CredencialesRetenciones.De(lote.Empresa, _protector),
                lote.Empresa.Rfc, lote.IdSolicitudSat!, ct);

            switch (resultado.Estado)
            {
                case EstadoSolicitudSat.Terminada:
                    // For example, ids ["A","B"] are stored as "A,B". An empty list is stored as
                    // "", which is not null.
                    lote.IdsPaquetesSat = string.Join(',', resultado.IdsPaquetes);
                    lote.Estado = EstadoLote.Listo;
                    lote.UltimoError = null;
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                        "El SAT terminó de procesar la solicitud de retenciones.");
                    break;

                case EstadoSolicitudSat.SinInformacion:
                    lote.Estado = EstadoLote.Completado;
                    lote.UltimoError = null;
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                        "Sin retenciones en el periodo.");
                    break;

                case EstadoSolicitudSat.CuotaExcedida:
                    // The state stays Solicitado; only the message changes.
                    lote.UltimoError = RegistroRetenciones.Recortar(
                        "Cuota del SAT agotada al verificar: " + resultado.Mensaje);
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                        "Cuota del SAT agotada al verificar; se vuelve a verificar en la siguiente corrida.");
                    break;

                case EstadoSolicitudSat.TamanioExcedido:
                    // La app, no el SAT, decide el tamaño del periodo: la propia solicitud se parte.
                    lote.Estado = EstadoLote.Error;
                    lote.UltimoError = RegistroRetenciones.Recortar(
                        TopeTamano + resultado.Mensaje);
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                        "La solicitud excede el tope del SAT: " + resultado.Mensaje);
                    break;

                case EstadoSolicitudSat.Rechazada:
                    lote.Estado = EstadoLote.Error;
                    lote.UltimoError = RegistroRetenciones.Recortar(
                        resultado.Mensaje ?? "El SAT rechazó la solicitud.");
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                        "El SAT rechazó la solicitud: " + resultado.Mensaje);
                    break;

                // Any other answer means the SAT is still processing. The lote stays Solicitado
                // and the check is logged as successful.
                default:
                    RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                        "El SAT sigue procesando la solicitud de retenciones.");
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The state is not changed, so the lote is checked again on the next run.
            lote.UltimoError = RegistroRetenciones.Recortar(ex.Message);
            RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                "Falló la verificación; se vuelve a intentar en la siguiente corrida: " + ex.Message);
        }

        // A single save stores the result of whichever case ran, or of the error handler above.
        await _db.SaveChangesAsync(ct);
        return lote;
    }
}
