using System.Xml;
using ARSoftware.Cfdi.DescargaMasiva.Helpers;
using ARSoftware.Cfdi.DescargaMasiva.Models;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Sat;

/// <summary>
/// SOAP de Solicitud: arma, firma y parsea sin el `DownloadWebService`
/// de la libreria. La libreria exige un endpoint de autenticacion (login
/// de `WebServiceBase`) antes de Solicitar/Verificar/Descargar, pero la
/// Solicitud se firma solo con el FIEL y no requiere token — por eso
/// podemos saltarnos el login.
/// </summary>
internal static class SolicitudFirmadaSat
{
    /// <summary>
    /// Construye y firma el sobre de Solicitud y devuelve el XML firmado.
    /// </summary>
    public static string Construir(
        DateTime desde,
        DateTime hasta,
        string rfc,
        TipoSolicitud tipo,
        EstadoComprobante? estadoComprobante,
        string tipoSolicitudTexto,
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
    {
        // El XmlDocument debe ser el MISMO en el que se inserta el
        // contenedor y se firma ("solicitud"): SignedXml en .NET moderno
        // no soporta referencias cruzadas entre documentos.
        var soapDoc = new XmlDocument();
        XmlElement soapEnvelope = soapDoc.CreateElement("S11", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
        soapEnvelope.SetAttribute("xmlns:S11", "http://schemas.xmlsoap.org/soap/envelope/");
        soapEnvelope.SetAttribute("xmlns:des", "http://DescargaMasivaTerceros.sat.gob.mx");
        soapEnvelope.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
        soapDoc.AppendChild(soapEnvelope);
        soapEnvelope.AppendChild(soapDoc.CreateElement("S11", "Header", "http://schemas.xmlsoap.org/soap/envelope/"));
        XmlElement requestBody = soapDoc.CreateElement("S11", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
        soapEnvelope.AppendChild(requestBody);

        // Any tipo other than Emitidos selects the Recibidos operation.
        string operacion = tipo == TipoSolicitud.Emitidas
            ? "SolicitaDescargaEmitidos"
            : "SolicitaDescargaRecibidos";
        XmlElement opElement = soapDoc.CreateElement("des", operacion, "http://DescargaMasivaTerceros.sat.gob.mx");
        requestBody.AppendChild(opElement);

        // La `solicitud` lleva `RfcSolicitante` ADEMAS de los atributos por
        // rol (`RfcEmisor` en Emitidos, `RfcReceptor` en Recibidos).
        XmlElement solicitud = soapDoc.CreateElement("des", "solicitud", "http://DescargaMasivaTerceros.sat.gob.mx");
        // Formatos literales como la libreria (SoapRequestHelper.ToSoapStartDateString
        // / ToSoapEndDateString).
        solicitud.SetAttribute("FechaInicial", SoapRequestHelper.ToSoapStartDateString(desde));
        solicitud.SetAttribute("FechaFinal", SoapRequestHelper.ToSoapEndDateString(hasta));
        if (tipo == TipoSolicitud.Emitidas)
        {
            solicitud.SetAttribute("RfcEmisor", rfc);
        }
        else
        {
            solicitud.SetAttribute("RfcReceptor", rfc);
        }
        // The same rfc goes in both the role attribute and RfcSolicitante, so the requester is
        // always the taxpayer being queried.
        solicitud.SetAttribute("RfcSolicitante", rfc);
        solicitud.SetAttribute("TipoSolicitud", tipoSolicitudTexto);
        // Only Cancelado maps to "Cancelado"; null or any other state is sent as "Vigente".
        solicitud.SetAttribute("EstadoComprobante", estadoComprobante == EstadoComprobante.Cancelado ? "Cancelado" : "Vigente");
        // Se inserta la solicitud en el contenedor antes de firmar, dentro
        // del mismo documento, y luego se le agrega la firma.
        opElement.AppendChild(solicitud);
        // Every attribute must be set before this call; anything added to solicitud afterwards,
        // other than the signature itself, is outside what was signed.
        XmlElement signature = SignedXmlHelper.SignRequest(solicitud, certificado);
        solicitud.AppendChild(signature);

        return soapDoc.OuterXml;
    }

    /// <summary>
    /// Parsea la respuesta SOAP de Solicitud (`IdSolicitud`, `CodEstatus`,
    /// `Mensaje`), tolerando cualquier prefijo (se consulta por
    /// `LocalName`).
    /// </summary>
    public static SolicitudResult Parsear(SoapRequestResult respuesta, string nombreOperacion)
    {
        var doc = new XmlDocument();
        // Empty or malformed content throws XmlException here, before the result element is
        // searched for.
        doc.LoadXml(respuesta.ResponseContent);

        string resultLocalName = (nombreOperacion + "Result").ToLowerInvariant();
        XmlElement? resultElement = null;
        foreach (XmlElement element in doc.GetElementsByTagName("*"))
        {
            // Names are compared case-insensitively, and the first match in document order wins.
            if (element.LocalName.ToLowerInvariant() == resultLocalName)
            {
                resultElement = element;
                break;
            }
        }
        if (resultElement is null)
        {
            // The full response body goes into the message so the reply can be inspected when the
            // expected element is missing.
            throw new InvalidOperationException(
                $"Elemento {nombreOperacion}Result no encontrado en la respuesta del SAT. " +
                $"Contenido: {respuesta.ResponseContent}");
        }

        // GetAttribute returns an empty string, not null, when an attribute is absent, so a
        // missing IdSolicitud arrives as "".
        return SolicitudResult.CreateInstance(
            resultElement.GetAttribute("IdSolicitud"),
            resultElement.GetAttribute("CodEstatus"),
            resultElement.GetAttribute("Mensaje"),
            respuesta.HttpStatusCode,
            respuesta.ResponseContent);
    }
}
