/*
 * Client for SAT bulk download in three steps: request, verify, download. SolicitarDescargaAsync
 * asks by date range and type, with an optional receipt-state filter and a mode that defaults to
 * Cfdi. SolicitarDescargaFolioAsync asks for one UUID, VerificarSolicitudAsync checks the request
 * id, and DescargarPaqueteAsync returns a package as bytes.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

public interface ISatDescargaMasivaClient
{
    Task<ResultadoSolicitud> SolicitarDescargaAsync(
        CredencialesEfirma credenciales,
        string rfc,
        DateTime desde,
        DateTime hasta,
        TipoSolicitud tipo,
        CancellationToken ct,
        EstadoComprobante? estadoComprobante = null,
        ModalidadSolicitud modalidad = ModalidadSolicitud.Cfdi);

    Task<ResultadoSolicitud> SolicitarDescargaFolioAsync(CredencialesEfirma credenciales, string rfc, string uuid, CancellationToken ct);

    Task<ResultadoVerificacion> VerificarSolicitudAsync(CredencialesEfirma credenciales, string rfc, string idSolicitud, CancellationToken ct);

    Task<byte[]> DescargarPaqueteAsync(CredencialesEfirma credenciales, string rfc, string idPaquete, CancellationToken ct);
}
