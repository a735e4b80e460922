/*
 * Three-step client for SAT retention downloads. SolicitarAsync asks for a date range, type and
 * state and returns a request result. VerificarAsync checks that request by id, and
 * DescargarPaqueteAsync fetches a package by id as raw bytes. Every call takes the e.firma
 * credentials and the RFC.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Retenciones;

public interface ISatRetencionesClient
{
    Task<ResultadoSolicitud> SolicitarAsync(CredencialesEfirma credenciales, string rfc,
        DateTime desde, DateTime hasta, TipoSolicitud tipo, EstadoComprobante estado, CancellationToken ct);

    Task<ResultadoVerificacion> VerificarAsync(CredencialesEfirma credenciales, string rfc, string idSolicitud, CancellationToken ct);

    Task<byte[]> DescargarPaqueteAsync(CredencialesEfirma credenciales, string rfc, string idPaquete, CancellationToken ct);
}
