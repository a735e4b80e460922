using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.Options;

namespace DescargaXML.Dalriren;

/// <summary>
/// Implementa las operaciones documentales de DALRIREN contra el almacén REST
/// (/dalriren/storageRestServices) y la de verificación del servicio SOAP
/// (/dalriren/digitalstorage). Toda llamada lleva el guid de sesión DALRIREN y, si el
/// servidor responde 401, la sesión se renueva una sola vez y se reintenta.
/// </summary>
public sealed class DalrirenDocumentos : IDalrirenDocumentos
{
    private const string CampoEstatus = "MetadataEstatusApp";
    /// <summary>
    /// The SOAPAction value keeps its surrounding double quotes, because SOAP 1.1 sends this header
    /// as a quoted string.
    /// </summary>
    private const string AccionPorUuid = "\"http://tempuri.org/IDigitalStorage/GetComprobanteCFDIByUUID\"";

    private readonly HttpClient _http;
    private readonly IDalrirenSession _sesion;
    private readonly DalrirenOptions _opciones;

    public DalrirenDocumentos(HttpClient http, IDalrirenSession sesion, IOptions<DalrirenOptions> opciones)
    {
        _http = http;
        _sesion = sesion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// addapi/documentos/files/{guidEmpresa}/{tipo} con guidSession y ApplicationType
    /// como cabeceras y el archivo en multipart form-data con el nombre de campo "file".
    /// Un error de DALRIREN o un resultado no exitoso se traduce a excepción.
    /// Devuelve el guidDoc que genera DALRIREN.
    /// </summary>
    public async Task<string?> AgregarDocumentoAsync(string guidEmpresa, string tipoDocumento, byte[] contenido, string nombreArchivo, CancellationToken ct)
    {
        // Both path segments are escaped, so a company guid or document type containing '/' or
        // spaces stays a single segment.
        string url = $"{_opciones.BaseUrl.TrimEnd('/')}/storageRestServices/addapi/documentos/files/{Uri.EscapeDataString(guidEmpresa)}/{Uri.EscapeDataString(tipoDocumento)}";

        // There are at most two attempts. Only a 401 on the first attempt loops; on the second
        // attempt a 401 goes through the body checks below.
        for (int intento = 1; intento <= 2; intento++)
        {
            // The guid is read inside the loop so that the retry uses the one from a fresh login
            // after Invalidar.
            string g = await _sesion.ObtenerGuidAsync(ct);
            using var peticion = new HttpRequestMessage(HttpMethod.Post, url);
            peticion.Headers.TryAddWithoutValidation("guidSession", g);
            peticion.Headers.TryAddWithoutValidation("ApplicationType", tipoDocumento);

            // The request and its content are rebuilt on every attempt, because HttpClient refuses
            // to send the same HttpRequestMessage twice.
            using var multipart = new MultipartFormDataContent();
            var archivo = new ByteArrayContent(contenido);
            archivo.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            multipart.Add(archivo);
            // Any existing disposition is dropped so that exactly one header names the field
            // "file" with the given file name.
            if (archivo.Headers.Contains("Content-Disposition"))
            {
                archivo.Headers.Remove("Content-Disposition");
            }
            archivo.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"file\"; filename=\"" + nombreArchivo + "\"");

            peticion.Content = multipart;

            using var respuesta = await _http.SendAsync(peticion, ct);
            if (respuesta.StatusCode == HttpStatusCode.Unauthorized && intento == 1)
            {
                _sesion.Invalidar();
                continue;
            }

            string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            // Order matters: an explicit DALRIREN error in the body wins over the HTTP status. A
            // recognised result is used even when the status is not a success code.
            if (ErrorDalriren.TryParse(cuerpo, out ErrorDalriren? error))
            {
                throw error!.AExcepcion();
            }
            if (AddDocumentResultado.TryParse(cuerpo, out AddDocumentResultado? resultado))
            {
                if (resultado!.EsExito)
                {
                    // A success with a blank GuidDoc yields null rather than an empty string.
                    return string.IsNullOrWhiteSpace(resultado.GuidDoc) ? null : resultado.GuidDoc;
                }
                throw new DalrirenApiException($"AddDocument devolvió un resultado no reconocido: {resultado.Msg}");
            }
            if (!respuesta.IsSuccessStatusCode)
            {
                throw new DalrirenApiException($"AddDocument falló con HTTP {(int)respuesta.StatusCode}. Cuerpo: {Recortar(cuerpo)}");
            }
            // A success status whose body is neither an error nor a recognised result also yields
            // null.
            return null;
        }

        throw new DalrirenApiException("AddDocument falló: DALRIREN rechazó la sesión incluso después de volver a autenticar.");
    }

    /// <summary>
    /// /dalriren/storageRestServices/addapi/metadata/{empresa}/{documento} [PUT] con guidSession,
    /// ApplicationType y el cuerpo en application/json.
    /// </summary>
    public async Task ActualizarEstatusAsync(string guidEmpresa, string tipoDocumento, string guidDoc, string estatus, CancellationToken ct)
    {
        // The second path segment is guidDoc; the document type is sent only in the
        // ApplicationType header.
        string url = $"{_opciones.BaseUrl.TrimEnd('/')}/storageRestServices/addapi/metadata/{Uri.EscapeDataString(guidEmpresa)}/{Uri.EscapeDataString(guidDoc)}";
        // This produces {"data":[{"Field":"MetadataEstatusApp","Value":estatus}]}. It is
        // serialized once and reused by both attempts.
        string cuerpoJson = JsonSerializer.Serialize(new
        {
            data = new[] { new { Field = CampoEstatus, Value = estatus } },
        });

        for (int intento = 1; intento <= 2; intento++)
        {
            string g = await _sesion.ObtenerGuidAsync(ct);
            using var peticion = new HttpRequestMessage(HttpMethod.Put, url);
            peticion.Headers.TryAddWithoutValidation("guidSession", g);
            peticion.Headers.TryAddWithoutValidation("ApplicationType", tipoDocumento);
            peticion.Content = new StringContent(cuerpoJson, Encoding.UTF8, "application/json");

            using var respuesta = await _http.SendAsync(peticion, ct);
            if (respuesta.StatusCode == HttpStatusCode.Unauthorized && intento == 1)
            {
                _sesion.Invalidar();
                continue;
            }

            string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            if (ErrorDalriren.TryParse(cuerpo, out ErrorDalriren? error))
            {
                throw error!.AExcepcion();
            }
            // Un 200 no basta: la actualización solo se da por confirmada con
            // detalleitems.actualizados >= 1.
            if (respuesta.IsSuccessStatusCode && Actualizados(cuerpo) >= 1)
            {
                return;
            }
            // Any other outcome throws, including a 200 with actualizados = 0. Only a 401 on the
            // first attempt retries.
            throw new DalrirenApiException($"UpdateMetadata no confirmó la actualización (HTTP {(int)respuesta.StatusCode}). " + $"Cuerpo: {Recortar(cuerpo)}");
        }

        throw new DalrirenApiException("UpdateMetadata falló: DALRIREN rechazó la sesión incluso después de volver a autenticar.");
    }

    /// <summary>
    /// Número de metadatos actualizados según el cuerpo JSON de UpdateMetadata
    /// (detalleitems.actualizados). Cuerpo ausente o inesperado: 0.
    /// </summary>
    private static int Actualizados(string cuerpo)
    {
        try
        {
            using JsonDocument documento = JsonDocument.Parse(cuerpo);
            JsonElement raiz = documento.RootElement;
            // For example, {"detalleitems":{"actualizados":2}} gives 2. A missing field, a
            // non-object or a non-Int32 value gives 0.
            return raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty("detalleitems", out JsonElement detalle) && detalle.ValueKind == JsonValueKind.Object && detalle.TryGetProperty("actualizados", out JsonElement actualizados) && actualizados.TryGetInt32(out int total) ? total : 0;
        }
        catch (JsonException)
        {
            // Cuerpo que no es JSON: nada confirmado.
            return 0;

        }
    }
    /// <summary>
    /// Operación SOAP GetComprobanteCFDIByUUID. Un hallazgo se responde con un sobre
    /// que contiene un elemento no nil y con contenido; no existente, con un elemento
    /// nil="true" sin contenido. El Fault y los errores de red se tratan como "no existe".
    /// </summary>
    public async Task<bool> ExisteCfdiAsync(string uuid, CancellationToken ct)
    {
        // This uses the current session without the 401 retry. A login failure surfaces as
        // DalrirenApiException and also ends as false.
        try
        {
            string g = await _sesion.ObtenerGuidAsync(ct);
            string sobre = $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n  <s:Body>\r\n    <GetComprobanteCFDIByUUID xmlns=\"http://tempuri.org/\">\r\n      <guidSession>{g}</guidSession>\r\n      <uuidDocument>{uuid}</uuidDocument>\r\n    </GetComprobanteCFDIByUUID>\r\n  </s:Body>\r\n</s:Envelope>";

            using var peticion = new HttpRequestMessage(HttpMethod.Post, _opciones.BaseUrl.TrimEnd('/') + "/digitalstorage");
            peticion.Headers.TryAddWithoutValidation("SOAPAction", AccionPorUuid);
            peticion.Content = new StringContent(sobre, Encoding.UTF8, "text/xml");

            using var respuesta = await _http.SendAsync(peticion, ct);
            string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            // The Fault is checked before the status because SOAP 1.1 returns faults with HTTP
            // 500.
            if (DalrirenSession.BuscarFaultstring(cuerpo) != null)
            {
                return false;
            }
            if (!respuesta.IsSuccessStatusCode)
            {
                return false;
            }
            XElement? resultado = XDocument.Parse(cuerpo).Descendants().FirstOrDefault(e => e.Name.LocalName == "GetComprobanteCFDIByUUIDResult");
            // The invoice counts as existing only when the result is present, not nil="true", and
            // has child elements. Text-only content counts as not existing.
            return resultado != null && !resultado.Attributes().Any(a => a.Name.LocalName == "nil" && a.Value == "true") && resultado.HasElements;
        }
        catch (Exception excepcion) when (excepcion is HttpRequestException or XmlException or DalrirenApiException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Caps response bodies in exception messages at 500 characters plus "..."; a 1200-character
    /// body shows only its first 500.
    /// </summary>
    private static string Recortar(string texto) => (texto.Length > 500) ? texto[..500] + "..." : texto;
}
