/*
 * Gets a DALRIREN session guid by posting a SOAP Login envelope, built from the configured
 * application name, user and password, to /sacisecurity, and caches it. ObtenerGuidAsync returns
 * the cached guid without locking. When no guid is cached, it takes a one-slot semaphore and
 * checks again, so callers that waited on the lock reuse the guid the first caller obtained.
 * Invalidar clears the cache, so the next call logs in again. A SOAP fault, a non-success status
 * or a missing guid raises DalrirenApiException.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Options;

namespace DescargaXML.Dalriren;

/// <summary>
/// Guid de sesión de DALRIREN obtenido con el método Login. El guid se renueva
/// cuando se invalida tras un rechazo del servidor. El acceso simultáneo se
/// serializa para que solo se autentique una vez.
/// </summary>
public sealed class DalrirenSession : IDalrirenSession
{
    private const string AccionLogin = "\"http://tempuri.org/ISecurityServices/Login\"";

    private readonly HttpClient _http;
    private readonly DalrirenOptions _opciones;
    /// <summary>
    /// Only one login runs at a time. Other callers wait here instead of each sending their own
    /// Login.
    /// </summary>
    private readonly SemaphoreSlim _candado = new(1, 1);
    private string? _guid;

    public DalrirenSession(HttpClient http, IOptions<DalrirenOptions> opciones)
    {
        _http = http;
        _opciones = opciones.Value;
    }

    public async Task<string> ObtenerGuidAsync(CancellationToken ct)
    {
        if (_guid != null)
        {
            return _guid;
        }
        await _candado.WaitAsync(ct);
        try
        {
            // This second check lets a caller that waited on the lock pick up the guid set by the
            // previous holder. If LoguearAsync throws, _guid stays null and the next call tries
            // again.
            _guid ??= await LoguearAsync(ct);
            return _guid!;
        }
        finally
        {
            // Releasing in finally keeps a failed or cancelled login from blocking later callers.
            _candado.Release();
        }
    }

    public void Invalidar() => _guid = null;

    private async Task<string> LoguearAsync(CancellationToken ct)
    {
        string sobre = ConstruirSobreLogin();
        using var peticion = new HttpRequestMessage(HttpMethod.Post, _opciones.BaseUrl.TrimEnd('/') + "/sacisecurity")
        {
            Content = new StringContent(sobre, Encoding.UTF8, "text/xml")
        };
        peticion.Headers.TryAddWithoutValidation("SOAPAction", AccionLogin);

        using var respuesta = await _http.SendAsync(peticion, ct);
        string cuerpo = await respuesta.Content.ReadAsStringAsync(ct);

        // The fault is checked before the status, so a fault's text is reported even when the
        // status is a failure code.
        string? fallo = BuscarFaultstring(cuerpo);
        if (fallo != null)
        {
            throw new DalrirenApiException("Login de DALRIREN falló: " + fallo);
        }
        if (!respuesta.IsSuccessStatusCode)
        {
            throw new DalrirenApiException($"Login de DALRIREN falló con HTTP {(int)respuesta.StatusCode}.");
        }
        // This takes the first element named "guid" in any namespace. A body that is not XML
        // throws XmlException here.
        string? guid = XDocument.Parse(cuerpo).Descendants().FirstOrDefault(e => e.Name.LocalName == "guid")?.Value;
        if (string.IsNullOrWhiteSpace(guid))
        {
            throw new DalrirenApiException("La respuesta de login de DALRIREN no contiene un guid de sesión.");
        }
        return guid!;
    }

    internal static string? BuscarFaultstring(string cuerpoXml)
    {
        // This substring test skips parsing bodies that cannot hold a fault. The method also
        // returns null when parsing fails or there is no faultstring element.
        if (!cuerpoXml.Contains("Fault", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            return XDocument.Parse(cuerpoXml).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private string ConstruirSobreLogin() =>
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n  <s:Body>\r\n    <Login xmlns=\"http://tempuri.org/\">\r\n      <session xmlns:a=\"http://schemas.datacontract.org/2004/07/DalrirenEntities.Sessions\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n        <a:aplication>\r\n          <a:name>{Escapar(_opciones.NombreAplicacion)}</a:name>\r\n          <a:type>DALRIREN</a:type>\r\n          <a:version>1.0</a:version>\r\n        </a:aplication>\r\n        <a:guid i:nil=\"true\"/>\r\n        <a:isInternal>false</a:isInternal>\r\n        <a:timeStamp>0001-01-01T00:00:00</a:timeStamp>\r\n        <a:user>\r\n          <a:name>{Escapar(_opciones.Usuario)}</a:name>\r\n          <a:password>{Escapar(_opciones.Password)}</a:password>\r\n        </a:user>\r\n        <a:values i:nil=\"true\"/>\r\n      </session>\r\n    </Login>\r\n  </s:Body>\r\n</s:Envelope>";

    /// <summary>
    /// &amp; is replaced first, so the entities added by the later replacements are not escaped a
    /// second time.
    /// </summary>
    private static string Escapar(string valor) => valor.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
