using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>Pregunta al SAT el estado de un lote <see cref="EstadoLote.Solicitado"/> y lo deja <see cref="EstadoLote.Listo"/> o <see cref="EstadoLote.Error"/>.</summary>
public sealed class VerificadorDescarga
{
    private readonly AppDbContext _db;
    private readonly ISatDescargaMasivaClient _cliente;
    private readonly ISecretProtector _protector;

    public VerificadorDescarga(AppDbContext db, ISatDescargaMasivaClient cliente, ISecretProtector protector)
    {
        _db = db;
        _cliente = cliente;
        _protector = protector;
    }

    /// <summary>
    /// Returns the lot in its new state; the caller reads Estado and UltimoError to decide what
    /// follows. A lot in any state other than Solicitado comes back untouched and nothing is saved,
    /// so calling again on an already processed lot has no effect.
    /// </summary>
    public async Task<LoteDescarga> VerificarAsync(int loteId, CancellationToken ct)
    {
        // Se incluye la Empresa porque sus credenciales de e.firma hacen falta para consultar al SAT.
        var lote = await _db.Lotes.Include(l => l.Empresa).FirstOrDefaultAsync(l => l.Id == loteId, ct)
            ?? throw new InvalidOperationException($"No existe el lote {loteId}.");
        if (lote.Estado != EstadoLote.Solicitado)
            return lote;

        var empresa = lote.Empresa ?? throw new InvalidOperationException($"El lote {loteId} no tiene empresa asociada.");

        try
        {
            // The key password is stored protected and is unprotected only for this call. A
            // failure here also falls into the catch below and leaves the lot in Error.
            var credenciales = new CredencialesEfirma(
                empresa.CertificadoCer,
                empresa.LlavePrivadaKey,
                _protector.Unprotect(empresa.PasswordLlaveCifrada));

            var resultado = await _cliente.VerificarSolicitudAsync(credenciales, empresa.Rfc, lote.IdSolicitudSat, ct);
            switch (resultado.Estado)
            {
                case EstadoSolicitudSat.Terminada:
                    // Package ids are kept as one comma-separated string; ids A, B and C are
                    // stored as "A,B,C".
                    lote.IdsPaquetesSat = string.Join(',', resultado.IdsPaquetes);
                    lote.Estado = EstadoLote.Listo;
                    Registrar(lote, true, "El SAT terminó de procesar la solicitud.");
                    break;
                case EstadoSolicitudSat.SinInformacion:
                    // El SAT respondió pero no hay comprobantes en ese periodo: no es un error ni espera una descarga.
                    lote.Estado = EstadoLote.Completado;
                    lote.UltimoError = null; // no conservar un error de un intento anterior
                    Registrar(lote, true, "El SAT no tiene comprobantes en ese periodo.");
                    break;
                case EstadoSolicitudSat.CuotaExcedida:
                    // Cuota transitoria: no es un fallo permanente, el lote vuelve a Pendiente.
                    lote.Estado = EstadoLote.Pendiente;
                    Registrar(lote, false, "Cuota excedida al verificar: " + resultado.Mensaje);
                    break;
                case EstadoSolicitudSat.TamanioExcedido:
                    lote.Estado = EstadoLote.Error;
                    // Marcador interno TOPE_TAMANO: con él se reconoce el lote que hay que particionar.
                    lote.UltimoError = Recortar("TOPE_TAMANO:" + resultado.Mensaje);
                    Registrar(lote, false, $"La solicitud excede el tope de 2000: {resultado.Mensaje}");
                    break;
                case EstadoSolicitudSat.Rechazada:
                    // El SAT rechazó la solicitud durante su procesamiento: es un fallo permanente.
                    lote.Estado = EstadoLote.Error;
                    lote.UltimoError = Recortar(resultado.Mensaje ?? "El SAT rechazó la solicitud.");
                    Registrar(lote, false, "El SAT rechazó la solicitud: " + resultado.Mensaje);
                    break;
                default: // EnProceso: sigue procesando; se volverá a consultar en la próxima pasada.
                    Registrar(lote, true, "El SAT sigue procesando la solicitud.");
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lote.Estado = EstadoLote.Error;
            lote.UltimoError = Recortar(ex.Message);
            Registrar(lote, false, "Falló la verificación: " + ex.Message);
        }

        // One save stores both the state change and the log entry added by Registrar.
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
            Mensaje = Recortar(mensaje),
        });
    }

    /// <summary>
    /// Keeps at most the first 4000 characters; a 4500-character message keeps only its first 4000.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length <= 4000 ? texto : texto[..4000];
}
