using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Crea un lote de descarga, lo guarda y lo solicita al SAT de inmediato. El resultado
/// (solicitado, sin información, cuota excedida o error) queda en el lote y en la bitácora.
/// </summary>
public sealed class SolicitanteDescarga
{
    // Mensaje de la rama SinInformacion ("El SAT no tiene comprobantes en ese periodo").
    internal const string SinInformacionMensaje = "El SAT no tiene comprobantes en ese periodo.";

    private readonly AppDbContext _db;
    private readonly ISatDescargaMasivaClient _cliente;
    private readonly ISecretProtector _protector;

    public SolicitanteDescarga(AppDbContext db, ISatDescargaMasivaClient cliente, ISecretProtector protector)
    {
        _db = db;
        _cliente = cliente;
        _protector = protector;
    }

    public async Task<LoteDescarga> SolicitarAsync(
        int empresaId, DateTime desde, DateTime hasta, TipoSolicitud tipo, CancellationToken ct,
        OrigenLote origen = OrigenLote.Manual, EstadoComprobante? estadoComprobante = null,
        ModalidadSolicitud modalidad = ModalidadSolicitud.Cfdi, string? uuidFolio = null)
    {
        // A missing company throws before any batch exists, so nothing is recorded for it.
        var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == empresaId, ct)
                      ?? throw new InvalidOperationException($"No existe la empresa {empresaId}.");

        // The batch starts as Pendiente. If the process stops before the final save, the stored
        // row keeps that state.
        var lote = new LoteDescarga
        {
            EmpresaId = empresaId,
            FechaInicio = desde,
            FechaFin = hasta,
            Tipo = tipo,
            Origen = origen,
            FiltroEstadoComprobante = estadoComprobante,
            Modalidad = modalidad,
            UuidFolio = uuidFolio,
            Estado = EstadoLote.Pendiente,
            CreadoUtc = DateTime.UtcNow
        };
        _db.Lotes.Add(lote);
        // El id debe quedar persistido antes de llamar al SAT.
        await _db.SaveChangesAsync(ct);

        try
        {
            // A missing certificate, key or password throws inside the try, so it ends as an Error
            // batch with its message instead of reaching the caller.
            var credenciales = new CredencialesEfirma(
                empresa.CertificadoCer ?? throw new InvalidOperationException(
                    $"La empresa {empresaId} no tiene certificado .cer cargado."),
                empresa.LlavePrivadaKey ?? throw new InvalidOperationException(
                    $"La empresa {empresaId} no tiene llave .key cargada."),
                _protector.Unprotect(
                    empresa.PasswordLlaveCifrada ?? throw new InvalidOperationException(
                        $"La empresa {empresaId} no tiene contraseña de llave configurada.")));

            // Modalidad Folio: se solicita por UUID; Cfdi: por fechas y tipo.
            ResultadoSolicitud resultado;
            if (modalidad == ModalidadSolicitud.Folio)
            {
                resultado = await _cliente.SolicitarDescargaFolioAsync(credenciales, empresa.Rfc, uuidFolio, ct);
            }
            else
            {
                resultado = await _cliente.SolicitarDescargaAsync(credenciales, empresa.Rfc, desde, hasta, tipo, ct, estadoComprobante, modalidad);
            }

            // The flags are checked in this order. A result with several flags set takes the first
            // matching branch.
            if (resultado.Exito)
            {
                lote.IdSolicitudSat = resultado.IdSolicitud;
                lote.Estado = EstadoLote.Solicitado;
                Registrar(lote, exito: true, "Solicitud de descarga enviada al SAT: " + resultado.Mensaje);
            }
            else if (resultado.SinInformacion)
            {
                // El SAT confirma que no hay comprobantes en el periodo: no es un error,
                // simplemente no hay nada que descargar. El lote queda cerrado.
                lote.Estado = EstadoLote.Completado;
                lote.UltimoError = null;
                Registrar(lote, exito: true, SinInformacionMensaje);
            }
            else if (resultado.CuotaExcedida)
            {
                // El SAT limita la cantidad de solicitudes; reintentar más tarde.
                lote.Estado = EstadoLote.Pendiente;
                // The batch stays Pendiente, the state it was created in, and UltimoError is left
                // as it was.
                Registrar(lote, exito: false, "Cuota excedida, reintentar más tarde: " + resultado.Mensaje);
            }
            else
            {
                lote.Estado = EstadoLote.Error;
                // Recortar keeps at most 4000 characters: a 5000-character message keeps its first
                // 4000.
                lote.UltimoError = Recortar(resultado.Mensaje ?? "Solicitud rechazada por el SAT.");
                Registrar(lote, exito: false, "Solicitud rechazada por el SAT: " + resultado.Mensaje);
            }
        }
        catch (Exception fallo) when (fallo is not OperationCanceledException)
        {
            // Cancellation is not caught here. It skips the final save, so the stored batch stays
            // Pendiente and gets no log entry.
            lote.Estado = EstadoLote.Error;
            lote.UltimoError = Recortar(fallo.Message);
            Registrar(lote, exito: false, "Falló la solicitud de descarga: " + fallo.Message);
        }

        // One save persists the batch's final state and its log entry together.
        await _db.SaveChangesAsync(ct);
        return lote;
    }

    private void Registrar(LoteDescarga lote, bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = lote.EmpresaId,
            LoteDescargaId = lote.Id,
            Tipo = TipoEvento.DescargaSat,
            Exito = exito,
            Mensaje = Recortar(mensaje)
        });
    }

    private static string? Recortar(string? texto)
    {
        // Null passes through unchanged.
        return texto is { Length: > 4000 } ? texto[..4000] : texto;
    }
}
