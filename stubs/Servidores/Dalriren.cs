// Stand-in for DALRIREN's HTTP front (base path /dalriren): the SOAP login that hands out a session guid, the
// REST calls that add a document to a company's document store and update its status, and the SOAP query
// that says whether a CFDI is stored. Documents live in memory while the server runs.
using System.Collections.Concurrent;
using System.Security;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Servidores;

/// <summary>
/// Login stores each new guid against its user in Sesiones. Any non-empty user and password are
/// accepted. The two REST calls look for that guid in the guidSession header, and the SOAP query
/// looks for it in its guidSession element. Documents are keyed by the uploaded file's name without
/// its extension, compared ignoring case, so uploading the same name again returns the stored entry
/// rather than creating a new one.
/// </summary>
public static class Dalriren
{
    private sealed record Documento(string GuidEmpresa, string Tipo, string Uuid, string GuidDoc)
    {
        public string Estatus { get; set; } = "";
    }

    private static readonly ConcurrentDictionary<string, string> Sesiones = new();
    private static readonly ConcurrentDictionary<string, Documento> Documentos = new(StringComparer.OrdinalIgnoreCase);

    public static void Mapear(WebApplication app)
    {
        var grupo = app.MapGroup("dalriren");

        grupo.MapPost("sacisecurity", async (HttpRequest solicitud) =>
        {
            var sobre = XDocument.Parse(await new StreamReader(solicitud.Body).ReadToEndAsync());
            string Valor(string padre) => sobre.Descendants().FirstOrDefault(e => e.Name.LocalName == padre)?
                .Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value ?? "";
            var usuario = Valor("user");
            var password = sobre.Descendants().FirstOrDefault(e => e.Name.LocalName == "password")?.Value ?? "";
            if (usuario.Length == 0 || password.Length == 0)
                return Soap(StatusCodes.Status500InternalServerError,
                    "<s:Fault><faultcode>s:Client</faultcode><faultstring>Usuario o contraseña incorrectos.</faultstring></s:Fault>");
            var guid = Guid.NewGuid().ToString();
            Sesiones[guid] = usuario;
            return Soap(StatusCodes.Status200OK,
                $"<LoginResponse xmlns=\"http://tempuri.org/\"><LoginResult xmlns:a=\"http://schemas.datacontract.org/2004/07/DalrirenEntities.Sessions\"><a:guid>{guid}</a:guid></LoginResult></LoginResponse>");
        });

        grupo.MapPost("storageRestServices/addapi/documentos/files/{guidEmpresa}/{tipo}", async (string guidEmpresa, string tipo, HttpRequest solicitud) =>
        {
            if (!SesionValida(solicitud)) return Results.StatusCode(StatusCodes.Status401Unauthorized);
            if (!Guid.TryParse(guidEmpresa, out _))
                return Results.Json(new { code = 714, message = $"No existe la empresa {guidEmpresa}." }, statusCode: 400);
            if (solicitud.Headers["ApplicationType"] != tipo)
                return Results.Json(new { code = 712, message = "ApplicationType no coincide con el tipo de documento." }, statusCode: 400);
            var archivo = solicitud.HasFormContentType ? (await solicitud.ReadFormAsync()).Files["file"] : null;
            if (archivo is null)
                return Results.Json(new { code = 715, message = "No se recibió el archivo." }, statusCode: 400);
            var uuid = Path.GetFileNameWithoutExtension(archivo.FileName);
            if (Documentos.TryGetValue(uuid, out var existente))
                return Respuesta(existente, "El documento ya existe en el ADD");
            var documento = Documentos.GetOrAdd(uuid, new Documento(guidEmpresa, tipo, uuid, Guid.NewGuid().ToString()));
            return Respuesta(documento, "El documento se inserto correctamente");
        });

        grupo.MapPut("storageRestServices/addapi/metadata/{guidEmpresa}/{guidDoc}", async (string guidEmpresa, string guidDoc, HttpRequest solicitud) =>
        {
            if (!SesionValida(solicitud)) return Results.StatusCode(StatusCodes.Status401Unauthorized);
            var cuerpo = await JsonNode.ParseAsync(solicitud.Body);
            var estatus = cuerpo?["data"]?.AsArray().FirstOrDefault(d => d?["Field"]?.GetValue<string>() == "MetadataEstatusApp")?["Value"]?.GetValue<string>();
            var documento = Documentos.Values.FirstOrDefault(d => d.GuidDoc == guidDoc && d.GuidEmpresa == guidEmpresa);
            if (documento is not null && estatus is not null) documento.Estatus = estatus;
            return Results.Json(new { detalleitems = new { actualizados = documento is not null && estatus is not null ? 1 : 0 } });
        });

        grupo.MapPost("digitalstorage", async (HttpRequest solicitud) =>
        {
            var sobre = XDocument.Parse(await new StreamReader(solicitud.Body).ReadToEndAsync());
            string Valor(string nombre) => sobre.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value ?? "";
            if (!Sesiones.ContainsKey(Valor("guidSession")))
                return Soap(StatusCodes.Status500InternalServerError,
                    "<s:Fault><faultcode>s:Client</faultcode><faultstring>Sesión no válida.</faultstring></s:Fault>");
            var resultado = Documentos.TryGetValue(Valor("uuidDocument"), out var documento)
                ? $"<GetComprobanteCFDIByUUIDResult><UUID>{SecurityElement.Escape(documento.Uuid)}</UUID><GuidDocument>{documento.GuidDoc}</GuidDocument></GetComprobanteCFDIByUUIDResult>"
                : "<GetComprobanteCFDIByUUIDResult i:nil=\"true\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"/>";
            return Soap(StatusCodes.Status200OK,
                $"<GetComprobanteCFDIByUUIDResponse xmlns=\"http://tempuri.org/\">{resultado}</GetComprobanteCFDIByUUIDResponse>");
        });
    }

    private static bool SesionValida(HttpRequest solicitud) => Sesiones.ContainsKey(solicitud.Headers["guidSession"].ToString());

    private static IResult Respuesta(Documento documento, string mensaje) =>
        Results.Json(new[] { new { guiddoc = documento.GuidDoc, msg = mensaje, filename = documento.Uuid + ".xml", uuid = documento.Uuid, fecha = DateTime.Now, aplicationtype = documento.Tipo } });

    private static IResult Soap(int estado, string cuerpo) => Results.Text(
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{cuerpo}</s:Body></s:Envelope>",
        "text/xml; charset=utf-8", statusCode: estado);
}
