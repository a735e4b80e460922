/*
 * Drives the SAT bulk-download service through the injected library services: requesting a
 * download by date range or by UUID, verifying a request and downloading a package. Each public
 * method first builds an X509 certificate with private key from the e.firma credentials and gets a
 * fresh token through AutenticarAsync, so no token or certificate is kept between calls. Requests
 * are posted through IHttpSoapClient and their replies read by SolicitudFirmadaSat.Parsear, while
 * verification and download go through the library's SendSoapRequestAsync. SAT status codes are
 * then mapped to ResultadoSolicitud flags or to EstadoSolicitudSat.
 */
using ARSoftware.Cfdi.DescargaMasiva.Interfaces;
using ARSoftware.Cfdi.DescargaMasiva.Models;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using System.Xml;
using EstadoSolicitud = ARSoftware.Cfdi.DescargaMasiva.Enumerations.EstadoSolicitud;
using TipoSolicitudLibreria = ARSoftware.Cfdi.DescargaMasiva.Enumerations.TipoSolicitud;

namespace DescargaXML.Sat;

/// <summary>
/// Cliente del Web Service de Descarga Masiva del SAT. Envuelve la librería <c>ARSoftware.Cfdi.DescargaMasiva</c>
/// (doc. 21, 25, 27, 29, 33). La autenticación la hace la librería; el token se pide de nuevo
/// en cada llamada.
/// </summary>
public sealed class SatDescargaMasivaClient : ISatDescargaMasivaClient
{
    private const string UrlSolicitud = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
    /// <summary>
    /// 5003 is also in CodigosCuotaExcedida. MapearEstado tests this constant first, so during
    /// verification 5003 yields TamanioExcedido, while in a solicitation reply it only sets the
    /// quota-exceeded flag.
    /// </summary>
    private const string CodigoTopeTamano = "5003";
    private const string CodigoSinInformacion = "5004";
    // 5002 y 5003 se tratan como cuota agotada, no como un error reintentable.
    private static readonly HashSet<string> CodigosCuotaExcedida = new() { "5002", "5003" };

    private readonly IAutenticacionService _autenticacion;
    private readonly ISolicitudService _solicitud;
    private readonly IVerificacionService _verificacion;
    private readonly IDescargaService _descarga;
    private readonly IHttpSoapClient _httpSoapClient;

    public SatDescargaMasivaClient(
        IAutenticacionService autenticacion,
        ISolicitudService solicitud,
        IVerificacionService verificacion,
        IDescargaService descarga,
        IHttpSoapClient httpSoapClient)
    {
        _autenticacion = autenticacion;
        _solicitud = solicitud;
        _verificacion = verificacion;
        _descarga = descarga;
        _httpSoapClient = httpSoapClient;
    }

    public async Task<ResultadoSolicitud> SolicitarDescargaAsync(
        CredencialesEfirma credenciales,
        string rfc,
        DateTime desde,
        DateTime hasta,
        TipoSolicitud tipo,
        CancellationToken ct,
        EstadoComprobante? estadoComprobante = null,
        ModalidadSolicitud modalidad = ModalidadSolicitud.Cfdi)
    {
        var certificado = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(certificado, ct);

        // The library type is needed on both paths: as a SolicitudRequest argument, and by its
        // Name for SolicitudFirmadaSat.Construir.
        var tipoLibreria = modalidad == ModalidadSolicitud.Metadata ? TipoSolicitudLibreria.Metadata : TipoSolicitudLibreria.Cfdi;
        // Any tipo other than Emitidas is sent as a received-documents request. The same name
        // builds the SOAPAction, renames the envelope element and is given to Parsear.
        var nombreOperacion = tipo == TipoSolicitud.Emitidas ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
        var accion = $"http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/{nombreOperacion}";

        string sobre;
        // Only emitted CFDI with no state filter uses the library-built envelope. A state filter,
        // received documents or Metadata all go through SolicitudFirmadaSat.
        if (tipo == TipoSolicitud.Emitidas && estadoComprobante is null && modalidad == ModalidadSolicitud.Cfdi)
        {
            // Camino heredado (emitidos, todos los estados, sin metadata): lo firma la librería. El envelope trae
            // el nodo <des:SolicitaDescarga>; el SAT exige <des:SolicitaDescargaEmitidos>.
            var solicitudRequest = SolicitudRequest.CreateInstance(desde, hasta, tipoLibreria, rfc, new List<string>(), rfc, token);
            sobre = RenombrarElementoOperacion(_solicitud.GenerateSoapRequestEnvelopeXmlContent(solicitudRequest, certificado), nombreOperacion);
        }
        else
        {
            sobre = SolicitudFirmadaSat.Construir(desde, hasta, rfc, tipo, estadoComprobante, tipoLibreria.Name, certificado);
        }

        var xmlRespuesta = await _httpSoapClient.SendRequestAsync(
            UrlSolicitud, accion, token, sobre, ct);

        var resultado = SolicitudFirmadaSat.Parsear(xmlRespuesta, nombreOperacion);

        // A non-empty RequestId means the SAT accepted the request; the quota and no-data flags
        // are then always false.
        if (!string.IsNullOrEmpty(resultado.RequestId))
            return new ResultadoSolicitud(true, resultado.RequestId, resultado.RequestStatusMessage, false, false);

        // Without an id, the code decides the flags: 5002 or 5003 sets excedida, 5004 sets
        // sinInformacion, and any other code leaves both false with the SAT message passed on.
        var excedida = CodigosCuotaExcedida.Contains(resultado.RequestStatusCode!);
        var sinInformacion = resultado.RequestStatusCode == CodigoSinInformacion;
        return new ResultadoSolicitud(false, null, resultado.RequestStatusMessage, excedida, sinInformacion);
    }

    public async Task<ResultadoSolicitud> SolicitarDescargaFolioAsync(
        CredencialesEfirma credenciales,
        string rfc,
        string uuid,
        CancellationToken ct)
    {
        var certificado = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(certificado, ct);

        var accion = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaFolio";

        // El folio no admite rango de fechas ni tipo de comprobante (doc. 29).
        var solicitudRequest = SolicitudRequest.CreateInstance(uuid, rfc, token);
        // El sobre sale con <des:SolicitaDescarga>; el SAT exige <des:SolicitaDescargaFolio> (doc. 29).
        var envelope = RenombrarElementoOperacion(
            _solicitud.GenerateSoapRequestEnvelopeXmlContent(solicitudRequest, certificado), "SolicitaDescargaFolio");

        var xmlRespuesta = await _httpSoapClient.SendRequestAsync(
            UrlSolicitud, accion, token, envelope, ct);

        var resultado = SolicitudFirmadaSat.Parsear(xmlRespuesta, "SolicitaDescargaFolio");

        if (!string.IsNullOrEmpty(resultado.RequestId))
            return new ResultadoSolicitud(true, resultado.RequestId, resultado.RequestStatusMessage, false, false);

        var excedida = CodigosCuotaExcedida.Contains(resultado.RequestStatusCode!);
        var sinInformacion = resultado.RequestStatusCode == CodigoSinInformacion;
        return new ResultadoSolicitud(false, null, resultado.RequestStatusMessage, excedida, sinInformacion);
    }

    public async Task<ResultadoVerificacion> VerificarSolicitudAsync(
        CredencialesEfirma credenciales,
        string rfc,
        string idSolicitud,
        CancellationToken ct)
    {
        var certificado = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(certificado, ct);

        var request = VerificacionRequest.CreateInstance(idSolicitud, rfc, token);
        var raw = await _verificacion.SendSoapRequestAsync(request, certificado, ct);

        // Three codes from the verification reply drive MapearEstado; its check order decides
        // which one wins.
        var estado = MapearEstado(raw.DownloadRequestStatusNumber!, raw.DownloadRequestStatusCode!, raw.RequestStatusCode!);

        // Ante un rechazo se conserva el código SAT en vez del mensaje genérico de la librería,
        // que no informa nada al operador.
        var motivo = estado == EstadoSolicitudSat.Rechazada
            ? $"El SAT respondió estado {raw.DownloadRequestStatusNumber} (código {raw.DownloadRequestStatusCode})."
            : raw.RequestStatusMessage;

        // PackageIds is copied into a list and returned for every state, not only Terminada.
        return new ResultadoVerificacion(
            estado,
            raw.PackageIds.ToList(),
            motivo);
    }

    public async Task<byte[]> DescargarPaqueteAsync(
        CredencialesEfirma credenciales,
        string rfc,
        string idPaquete,
        CancellationToken ct)
    {
        var certificado = EfirmaCertificadoBuilder.Construir(credenciales.Cer, credenciales.Key, credenciales.Password);
        var token = await AutenticarAsync(certificado, ct);

        var descargaRequest = DescargaRequest.CreateInstace(idPaquete, rfc, token);
        var result = await _descarga.SendSoapRequestAsync(descargaRequest, certificado, ct);

        // Package arrives as Base64 text; a value that is not valid Base64 makes Convert throw
        // FormatException.
        return Convert.FromBase64String(result.Package);
    }

    private async Task<AccessToken> AutenticarAsync(
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
        CancellationToken ct)
    {
        var request = AutenticacionRequest.CreateInstance();
        var autenticacionResult = await _autenticacion.SendSoapRequestAsync(request, certificado, ct);
        // An invalid token stops every operation here, with the SAT fault code and text in the
        // message.
        if (!autenticacionResult.AccessToken.IsValid)
            throw new InvalidOperationException($"Autenticación con el SAT falló: {autenticacionResult.FaultCode} {autenticacionResult.FaultString}");
        return autenticacionResult.AccessToken;
    }

    /// <summary>
    /// La librería genera el sobre con el elemento de la operación genérica (<c>SolicitaDescarga</c>); el SAT
    /// exige el elemento propio de cada operación (<c>des:SolicitaDescargaEmitidos</c>,
    /// <c>des:SolicitaDescargaFolio</c>, ...). Se reescribe el sobre en vez de tocar la librería: el elemento
    /// nuevo recibe los hijos del anterior.
    /// </summary>
    private static string RenombrarElementoOperacion(string xmlOriginal, string nuevoNombre)
    {
        const string espacioNombres = "http://DescargaMasivaTerceros.sat.gob.mx";
        var documento = new XmlDocument();
        documento.LoadXml(xmlOriginal);

        // Looks up the first SolicitaDescarga element in the SAT namespace, whatever its prefix.
        // The indexer gives null when there is none, which turns into the exception.
        var elementoAnterior = documento.GetElementsByTagName("SolicitaDescarga", espacioNombres)[0]
            ?? throw new InvalidOperationException("No se encontró el elemento SolicitaDescarga generado por la librería SAT.");

        var elementoNuevo = documento.CreateElement("des", nuevoNombre, espacioNombres);
        // AppendChild moves each node out of the old element, so FirstChild advances until the old
        // element is empty, and the children keep their order.
        while (elementoAnterior.FirstChild is not null)
            elementoNuevo.AppendChild(elementoAnterior.FirstChild);

        // Swapping in place keeps the new element at the same spot in the SOAP body; OuterXml then
        // serializes the whole rewritten document.
        elementoAnterior.ParentNode!.ReplaceChild(elementoNuevo, elementoAnterior);

        return documento.OuterXml;
    }

    private static EstadoSolicitudSat MapearEstado(string codigoEstado, string codigoEstadoSolicitud, string codigoEstatusGeneral)
    {
        // Order matters: the specific request codes come first, then a general 404 is read as
        // still processing, and only then the state number. Example: codigoEstadoSolicitud 5003
        // returns TamanioExcedido before the quota check is reached; a code outside 5002 to 5004,
        // a general code other than 404 and a state number equal to Terminada's value return
        // Terminada.
        if (codigoEstadoSolicitud == CodigoSinInformacion)
            return EstadoSolicitudSat.SinInformacion;

        if (codigoEstadoSolicitud == CodigoTopeTamano)
            return EstadoSolicitudSat.TamanioExcedido;

        if (CodigosCuotaExcedida.Contains(codigoEstadoSolicitud))
            return EstadoSolicitudSat.CuotaExcedida;

        if (codigoEstatusGeneral == "404")
            return EstadoSolicitudSat.EnProceso;

        // State numbers are compared as text with the library enum values. Aceptada and EnProceso
        // both map to EnProceso, and any unmatched value, null included, becomes Rechazada.
        return codigoEstado switch
        {
            var e when e == EstadoSolicitud.Aceptada.Value.ToString() => EstadoSolicitudSat.EnProceso,
            var e when e == EstadoSolicitud.EnProceso.Value.ToString() => EstadoSolicitudSat.EnProceso,
            var e when e == EstadoSolicitud.Terminada.Value.ToString() => EstadoSolicitudSat.Terminada,
            _ => EstadoSolicitudSat.Rechazada
        };
    }
}
