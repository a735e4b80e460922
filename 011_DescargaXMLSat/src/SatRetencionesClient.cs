/*
 * Runs the withholdings bulk-download flow against its own SAT endpoints: authenticate, request by
 * date range, verify and download a package. Unlike the CFDI client, every call, authentication
 * included, is posted through IHttpSoapClient to the URL constants here. The library services only
 * build signed envelopes and read replies, and solicitation envelopes come from
 * SolicitudFirmadaSat. Each public method builds the certificate in a using block and
 * authenticates again, so nothing is shared between calls.
 */
using ARSoftware.Cfdi.DescargaMasiva.Interfaces;
using ARSoftware.Cfdi.DescargaMasiva.Models;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Retenciones;
using DescargaXML.Core.Servicios;
using System.Security.Cryptography.X509Certificates;
using EstadoSolicitud = ARSoftware.Cfdi.DescargaMasiva.Enumerations.EstadoSolicitud;

namespace DescargaXML.Sat;

/// <summary>
/// Cliente de los WS de retenciones (URLs independientes del cliente CFDI). Reusa los servicios
/// Autenticacion/Verificacion/Descarga de la librería para armar y leer los sobres SOAP.
/// </summary>
public sealed class SatRetencionesClient : ISatRetencionesClient
{
    /// <summary>
    /// Download is served from a different host than authentication, solicitation and verification.
    /// </summary>
    public const string UrlAutenticacion = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";
    public const string UrlSolicitud = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
    public const string UrlVerificacion = "https://retendescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
    public const string UrlDescarga = "https://retendescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

    private const string AccionAutentica = "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica";
    private const string AccionVerifica = "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga";
    private const string AccionDescarga = "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar";

    private readonly IAutenticacionService _autenticacion;
    private readonly IVerificacionService _verificacion;
    private readonly IDescargaService _descarga;
    private readonly IHttpSoapClient _http;

    public SatRetencionesClient(
        IAutenticacionService autenticacion,
        IVerificacionService verificacion,
        IDescargaService descarga,
        IHttpSoapClient http)
    {
        _autenticacion = autenticacion;
        _verificacion = verificacion;
        _descarga = descarga;
        _http = http;
    }

    public async Task<ResultadoSolicitud> SolicitarAsync(CredencialesEfirma credenciales, string rfc,
        DateTime desde, DateTime hasta, TipoSolicitud tipo, EstadoComprobante estado, CancellationToken ct)
    {
        // The using block disposes the certificate and its key when the method returns, whether it
        // succeeds or throws.
        using var cert = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(cert, ct);

        // Any tipo other than Emitidas is requested as received documents; the operation name sets
        // both the SOAPAction and the element Parsear reads.
        var operacion = tipo == TipoSolicitud.Emitidas ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
        var accion = $"http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/{operacion}";
        // El sobre de retenciones se arma y firma con SolicitudFirmadaSat.
        var sobre = SolicitudFirmadaSat.Construir(desde, hasta, rfc, tipo, estado, "CFDI", cert);
        // The envelope always carries the state filter, since estado is not nullable here, and a
        // fixed CFDI document type.
        var xml = await _http.SendRequestAsync(UrlSolicitud, accion, token, sobre, ct);
        var r = SolicitudFirmadaSat.Parsear(xml, operacion);

        if (!string.IsNullOrEmpty(r.RequestId))
            return new ResultadoSolicitud(true, r.RequestId, r.RequestStatusMessage, false, false);

        // No id means rejection: 5002 or 5003 flags the quota, 5004 flags no data, and anything
        // else leaves both flags false.
        var excedida = r.RequestStatusCode == "5002" || r.RequestStatusCode == "5003";
        return new ResultadoSolicitud(false, null, r.RequestStatusMessage, excedida, r.RequestStatusCode == "5004");
    }

    public async Task<ResultadoVerificacion> VerificarAsync(CredencialesEfirma credenciales, string rfc,
        string idSolicitud, CancellationToken ct)
    {
        using var cert = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(cert, ct);

        var request = VerificacionRequest.CreateInstance(idSolicitud, rfc, token);
        var sobre = _verificacion.GenerateSoapRequestEnvelopeXmlContent(request, cert);
        // The verification envelope is built by the library, posted to the retenciones URL with
        // the fresh token, and the raw reply is handed back to the library to parse.
        var raw = _verificacion.GetSoapResponseResult(await _http.SendRequestAsync(UrlVerificacion, AccionVerifica, token, sobre, ct));

        // Unlike the CFDI client, the SAT message is returned as is, also for Rechazada.
        return new ResultadoVerificacion(
            Mapear(raw.DownloadRequestStatusNumber!, raw.DownloadRequestStatusCode!, raw.RequestStatusCode!),
            raw.PackageIds.ToList(),
            raw.RequestStatusMessage);
    }

    public async Task<byte[]> DescargarPaqueteAsync(CredencialesEfirma credenciales, string rfc,
        string idPaquete, CancellationToken ct)
    {
        using var cert = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(cert, ct);
        // Sobre armado y firmado por la librería; se envía a la URL de descarga de retenciones.
        var sobre = _descarga.GenerateSoapRequestEnvelopeXmlContent(DescargaRequest.CreateInstace(idPaquete, rfc, token), cert);
        var result = _descarga.GetSoapResponseResult(await _http.SendRequestAsync(UrlDescarga, AccionDescarga, token, sobre, ct));
        // An empty Package is reported with the SAT code and message before any Base64 decoding is
        // tried.
        if (string.IsNullOrEmpty(result.Package))
            throw new InvalidOperationException($"El SAT no entregó el paquete {idPaquete}: {result.RequestStatusCode} {result.RequestStatusMessage}");
        return Convert.FromBase64String(result.Package);
    }

    private async Task<AccessToken> AutenticarAsync(X509Certificate2 cert, CancellationToken ct)
    {
        var sobre = _autenticacion.GenerateSoapRequestEnvelopeXmlContent(AutenticacionRequest.CreateInstance(), cert);
        // No token exists yet, so authentication is sent with an empty AccessToken.
        var result = _autenticacion.GetSoapResponseResult(await _http.SendRequestAsync(UrlAutenticacion, AccionAutentica,
            AccessToken.CreateEmpty(), sobre, ct));
        if (!result.AccessToken.IsValid)
            throw new InvalidOperationException($"Autenticación con el SAT (retenciones) falló: {result.FaultCode} {result.FaultString}");
        return result.AccessToken;
    }

    /// <summary>
    /// Checks run in a fixed order: 5004, 5003, 5002, a general 404 as EnProceso, then the state
    /// number. So 5003 always gives TamanioExcedido, never CuotaExcedida, matching the CFDI
    /// client's MapearEstado.
    /// </summary>
    private static EstadoSolicitudSat Mapear(string estado, string codigoSolicitud, string codigoLlamada)
    {
        if (codigoSolicitud == "5004") return EstadoSolicitudSat.SinInformacion;
        if (codigoSolicitud == "5003") return EstadoSolicitudSat.TamanioExcedido;
        if (codigoSolicitud == "5002") return EstadoSolicitudSat.CuotaExcedida;
        if (codigoLlamada == "404") return EstadoSolicitudSat.EnProceso;
        if (estado == EstadoSolicitud.Terminada.Value.ToString()) return EstadoSolicitudSat.Terminada;
        if (estado == EstadoSolicitud.Aceptada.Value.ToString() || estado == EstadoSolicitud.EnProceso.Value.ToString()) return EstadoSolicitudSat.EnProceso;
        // Any state number other than Terminada, Aceptada or EnProceso, null included, ends as
        // Rechazada.
        return EstadoSolicitudSat.Rechazada;
    }
}
