/*
 * Moves retention requests to the state the SAT answer calls for. SolicitarAsync first saves a new
 * lote as Pendiente so it has an Id and stays stored even if sending fails. EnviarAsync then loads
 * the company, builds the e.firma credentials, calls the client, maps the result onto the lote's
 * state and log, and saves once. ReenviarAsync sends again only lotes in Pendiente or Error that
 * never got a SAT id. Any failure other than cancellation becomes the Error state with a trimmed
 * message.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Pasa solicitudes de retenciones a "enviada al SAT": arma el rango de fechas, carga la e.firma,
/// llama al servicio y guarda el id que el SAT devuelve.
/// </summary>
public sealed class SolicitanteRetenciones
{
    private readonly AppDbContext _db;
    private readonly ISatRetencionesClient _cliente;
    private readonly ISecretProtector _protector;

    public SolicitanteRetenciones(
        AppDbContext db, ISatRetencionesClient cliente, ISecretProtector protector)
    {
        _db = db;
        _cliente = cliente;
        _protector = protector;
    }

    public async Task<LoteRetenciones> SolicitarAsync(
        int empresaId, DateTime desde, DateTime hasta,
        TipoSolicitud tipo, EstadoComprobante estado, OrigenLote origen, CancellationToken ct)
    {
        var lote = new LoteRetenciones
        {
            EmpresaId = empresaId,
            FechaInicio = desde,
            FechaFin = hasta,
            Tipo = tipo,
            FiltroEstadoComprobante = estado,
            Origen = origen,
            Estado = EstadoLote.Pendiente,
            CreadoUtc = DateTime.UtcNow,
        };
        // Saving before the SAT call means a cancelled or crashed send leaves a Pendiente lote in
        // the database that ReenviarAsync can pick up.
        _db.LotesRetenciones.Add(lote);
        await _db.SaveChangesAsync(ct);

        return await EnviarAsync(lote, ct);
    }

    /// <summary>Reenvía al SAT un lote que quedó en Pendiente o Error y que nunca recibió id.</summary>
    public async Task<LoteRetenciones> ReenviarAsync(int loteId, CancellationToken ct)
    {
        // FirstAsync throws if no lote has that id.
        var lote = await _db.LotesRetenciones.FirstAsync(l => l.Id == loteId, ct);
        // For example, a Solicitado lote, or an Error lote that already holds an IdSolicitudSat,
        // comes back unchanged and nothing is saved.
        if ((lote.Estado != EstadoLote.Pendiente && lote.Estado != EstadoLote.Error)
            || !string.IsNullOrEmpty(lote.IdSolicitudSat))
            return lote;

        return await EnviarAsync(lote, ct);
    }

    private async Task<LoteRetenciones> EnviarAsync(LoteRetenciones lote, CancellationToken ct)
    {
        try
        {
            var empresa = await _db.Empresas.FirstAsync(e => e.Id == lote.EmpresaId, ct);
            // Missing certificate data throws inside the try block, so it ends as the Error state
            // on the lote instead of escaping.
            var credenciales = CredencialesRetenciones.De(empresa, _protector);

            var resultado = await _cliente.SolicitarAsync(
                credenciales, empresa.Rfc, lote.FechaInicio, lote.FechaFin,
                lote.Tipo, lote.FiltroEstadoComprobante, ct);

            // Outcomes are checked in this order: success, then no information, then quota;
            // anything else counts as a rejection.
            if (resultado.Exito)
            {
                lote.IdSolicitudSat = resultado.IdSolicitud;
                lote.Estado = EstadoLote.Solicitado;
                lote.UltimoError = null;
                RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                    "Solicitud de retenciones enviada al SAT: " + resultado.Mensaje);
            }
            else if (resultado.SinInformacion)
            {
                // With no information in the period the lote closes as Completado without ever
                // getting a SAT id.
                lote.Estado = EstadoLote.Completado;
                lote.UltimoError = null;
                RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                    "Sin retenciones en el periodo.");
            }
            else if (resultado.CuotaExcedida)
            {
                // A quota failure returns the lote to Pendiente and does not touch UltimoError, so
                // ReenviarAsync may send it again later.
                lote.Estado = EstadoLote.Pendiente;
                RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                    "Cuota excedida, reintentar más tarde: " + resultado.Mensaje);
            }
            else
            {
                lote.Estado = EstadoLote.Error;
                lote.UltimoError = RegistroRetenciones.Recortar(
                    resultado.Mensaje ?? "Solicitud rechazada por el SAT.");
                RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                    "Solicitud rechazada por el SAT: " + resultado.Mensaje);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lote.Estado = EstadoLote.Error;
            lote.UltimoError = RegistroRetenciones.Recortar(ex.Message);
            RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                "Falló la solicitud de retenciones: " + ex.Message);
        }

        // This single save stores whichever branch ran. A cancellation thrown earlier skips it,
        // and the lote keeps its last saved state.
        await _db.SaveChangesAsync(ct);
        return lote;
    }
}

/// <summary>Arma las credenciales de e.firma de una empresa.</summary>
internal static class CredencialesRetenciones
{
    /// <summary>
    /// Arguments are evaluated in order, so the first missing piece (the .cer file, then the .key
    /// file, then the password) is the one reported. Only the password passes through the
    /// protector's Unprotect.
    /// </summary>
    public static CredencialesEfirma De(Empresa empresa, ISecretProtector protector) =>
        new(
            empresa.CertificadoCer ?? throw new InvalidOperationException(
                $"La empresa {empresa.Id} no tiene certificado .cer cargado."),
            empresa.LlavePrivadaKey ?? throw new InvalidOperationException(
                $"La empresa {empresa.Id} no tiene llave .key cargada."),
            protector.Unprotect(empresa.PasswordLlaveCifrada ?? throw new InvalidOperationException(
                $"La empresa {empresa.Id} no tiene contraseña de llave configurada.")));
}
