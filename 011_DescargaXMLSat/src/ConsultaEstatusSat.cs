/*
 * Checks a CFDI's status with the SAT query service. Expresion builds the query text from issuer
 * RFC, receiver RFC, total and UUID; Sobre wraps it in a SOAP envelope; ConsultarAsync posts it
 * with the injected HttpClient; and LeerRespuesta turns the reply into a ResultadoConsultaSat.
 * Expresion, Sobre and LeerRespuesta are static and hold no state, so each can be used on its own.
 */
using DescargaXML.Core.Servicios;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace DescargaXML.Sat;

// Consulta el estatus vigente/cancelado de un CFDI frente al SAT (doc. 07).

public sealed class ConsultaEstatusSat : IConsultaEstatusSat
{
    private const string Url = "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";
    private const string Accion = "\"http://tempuri.org/IConsultaCFDIService/Consulta\"";

    private readonly HttpClient _http;

    public ConsultaEstatusSat(HttpClient http) => _http = http;

    public static string Expresion(string rfcEmisor, string rfcReceptor, decimal total, string uuid)
    {
        // RFCs and UUID are trimmed and upper-cased. The total is printed with invariant culture,
        // so the separator is always '.', padded to ten integer digits and rounded to six
        // decimals: 1234.5 becomes 0000001234.500000.
        return $"?re={rfcEmisor.Trim().ToUpperInvariant()}&rr={rfcReceptor.Trim().ToUpperInvariant()}&tt={total.ToString("0000000000.000000", CultureInfo.InvariantCulture)}&id={uuid.Trim().ToUpperInvariant()}";
    }

    public static string Sobre(string expresion) =>
        "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">" +
        "<soapenv:Header/><soapenv:Body><tem:Consulta>" +
        $"<tem:expresionImpresa><![CDATA[{expresion}]]></tem:expresionImpresa>" +
        "</tem:Consulta></soapenv:Body></soapenv:Envelope>";

    public async Task<ResultadoConsultaSat> ConsultarAsync(string rfcEmisor, string rfcReceptor, decimal total, string uuid, CancellationToken ct)
    {
        var sobre = Sobre(Expresion(rfcEmisor, rfcReceptor, total, uuid));

        using var peticion = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(sobre, Encoding.UTF8, "text/xml")
        };
        peticion.Headers.Add("SOAPAction", Accion);

        using var respuesta = await _http.SendAsync(peticion, ct);
        // A non-2xx status throws HttpRequestException here, before any parsing is tried.
        respuesta.EnsureSuccessStatusCode();
        var xml = await respuesta.Content.ReadAsStringAsync(ct);

        return LeerRespuesta(xml);
    }

    public static ResultadoConsultaSat LeerRespuesta(string xml)
    {
        var doc = XDocument.Parse(xml);
        // Los elementos se buscan por nombre local, sin depender del prefijo.
        var estado = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Estado")?.Value.Trim();
        var codigoEstatus = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "CodigoEstatus")?.Value;
        var codigoCancelacion = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "EstatusCancelacion")?.Value;

        // Estado is trimmed and upper-cased, so 'Vigente ' maps to Vigente. A missing element or
        // any other text leaves null and ends in FormatException. CodigoEstatus and
        // EstatusCancelacion may be null and are passed through as read.
        EstadoSat? estadoSat = estado?.ToUpperInvariant() switch
        {
            "VIGENTE" => EstadoSat.Vigente,
            "CANCELADO" => EstadoSat.Cancelado,
            "NO ENCONTRADO" => EstadoSat.NoEncontrado,
            _ => null
        };

        if (estadoSat is null)
            throw new FormatException("Respuesta del SAT sin Estado reconocible.");

        return new ResultadoConsultaSat(estadoSat.Value, codigoEstatus, codigoCancelacion);
    }
}
