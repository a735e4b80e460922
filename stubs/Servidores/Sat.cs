// Stand-in for the SAT mass-download web services (CFDI and retenciones use the same paths on hosts of their
// own, named by the request's Host): authenticate (WS-Security with the e.firma's certificate) -> token;
// request (by dates and issuer/receiver RFC, or by folio, among the files of the host's kind: Comprobante or
// Retenciones) -> id; verify -> finished, with its package ids; download -> a zip, in base64, of the matching
// XML files of the folder it is given (a metadata .txt for metadata requests). Requests live in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Servidores;

/// <summary>
/// Authentication keeps each issued token in Tokens against the certificate's subject, and every
/// other call needs a WRAP header that names one of those tokens. A request filters the folder's
/// XML files and stores their paths under an upper-case guid in Solicitudes. Verify and download
/// both work from that stored list, cut into packages of 200 named id_01, id_02 and so on, so 450
/// files give three packages, the last holding 50.
/// </summary>
public static class Sat
{
    private const string Des = "http://DescargaMasivaTerceros.sat.gob.mx";
    private const int ArchivosPorPaquete = 200;

    private sealed record Solicitud(string Id, IReadOnlyList<string> Archivos, bool Metadata);

    /// <summary>
    /// Tokens here never expire, unlike the SAT service, whose tokens are valid for only a few
    /// minutes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Tokens = new();
    private static readonly ConcurrentDictionary<string, Solicitud> Solicitudes = new();

    public static void Mapear(WebApplication app, string carpeta)
    {
        Directory.CreateDirectory(carpeta);

        // This stub only checks that the BinarySecurityToken parses as a certificate and does not
        // check the envelope's signature or timestamp, which the SAT service requires.
        app.MapPost("Autenticacion/Autenticacion.svc", async (HttpRequest solicitud) =>
        {
            var sobre = await LeerAsync(solicitud);
            var token = sobre.Descendants().FirstOrDefault(e => e.Name.LocalName == "BinarySecurityToken")?.Value;
            string? rfc = null;
            try { rfc = token is null ? null : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token)).Subject; }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException) { }
            if (rfc is null)
                return Falla("a:InvalidSecurity", "El certificado no es válido.");
            var valor = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            Tokens[valor] = rfc;
            return Sobre($"<AutenticaResponse xmlns=\"http://DescargaMasivaTerceros.gob.mx\"><AutenticaResult>{valor}</AutenticaResult></AutenticaResponse>");
        });

        app.MapPost("SolicitaDescargaService.svc", async (HttpRequest solicitud) =>
        {
            if (!TokenValido(solicitud)) return Falla("a:InvalidSecurity", "Token no válido.");
            var sobre = await LeerAsync(solicitud);
            var operacion = sobre.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
            var datos = operacion.Elements().First(e => e.Name.LocalName == "solicitud");
            string? Atributo(string nombre) => (string?)datos.Attribute(nombre);
            var nombre = operacion.Name.LocalName;
            var raiz = solicitud.Host.Host.StartsWith("reten", StringComparison.OrdinalIgnoreCase) ? "Retenciones" : "Comprobante";

            var archivos = Directory.GetFiles(carpeta, "*.xml").Where(ruta =>
            {
                if (XDocument.Load(ruta).Root!.Name.LocalName != raiz) return false;
                var cfdi = Leido.De(ruta);
                if (Atributo("Folio") is { } folio)
                    return string.Equals(cfdi.Uuid, folio, StringComparison.OrdinalIgnoreCase);
                var rfc = nombre.EndsWith("Emitidos") ? Atributo("RfcEmisor") : Atributo("RfcReceptor");
                var lado = nombre.EndsWith("Emitidos") ? cfdi.RfcEmisor : cfdi.RfcReceptor;
                return string.Equals(rfc, lado, StringComparison.OrdinalIgnoreCase)
                    && cfdi.Fecha >= DateTime.Parse(Atributo("FechaInicial")!, CultureInfo.InvariantCulture)
                    && cfdi.Fecha <= DateTime.Parse(Atributo("FechaFinal")!, CultureInfo.InvariantCulture)
                    && (Atributo("EstadoComprobante") is null or "Vigente");
            }).ToList();

            var resultado = $"<{nombre}Response xmlns=\"{Des}\"><{nombre}Result ";
            if (archivos.Count == 0)
                return Sobre(resultado + $"IdSolicitud=\"\" CodEstatus=\"5004\" Mensaje=\"No se encontró la información\"/></{nombre}Response>");
            var id = Guid.NewGuid().ToString().ToUpperInvariant();
            Solicitudes[id] = new Solicitud(id, archivos, Atributo("TipoSolicitud") == "Metadata");
            return Sobre(resultado + $"IdSolicitud=\"{id}\" CodEstatus=\"5000\" Mensaje=\"Solicitud Aceptada\"/></{nombre}Response>");
        });

        app.MapPost("VerificaSolicitudDescargaService.svc", async (HttpRequest solicitud) =>
        {
            if (!TokenValido(solicitud)) return Falla("a:InvalidSecurity", "Token no válido.");
            var id = (string?)(await LeerAsync(solicitud)).Descendants().First(e => e.Name.LocalName == "solicitud").Attribute("IdSolicitud");
            var resultado = "<VerificaSolicitudDescargaResponse xmlns=\"" + Des + "\"><VerificaSolicitudDescargaResult CodEstatus=\"5000\" ";
            if (id is null || !Solicitudes.TryGetValue(id, out var guardada))
                return Sobre(resultado + "EstadoSolicitud=\"5\" CodigoEstadoSolicitud=\"\" NumeroCFDIs=\"0\" Mensaje=\"No se encontró la solicitud\"/></VerificaSolicitudDescargaResponse>");
            var paquetes = Enumerable.Range(1, (guardada.Archivos.Count + ArchivosPorPaquete - 1) / ArchivosPorPaquete)
                .Select(n => $"<IdsPaquetes>{id}_{n:00}</IdsPaquetes>");
            // Every known request is reported finished (EstadoSolicitud 3) at once, whereas the
            // SAT service first answers accepted or in process until its packages are ready.
            return Sobre(resultado + $"EstadoSolicitud=\"3\" CodigoEstadoSolicitud=\"5000\" NumeroCFDIs=\"{guardada.Archivos.Count}\" Mensaje=\"Solicitud Aceptada\">"
                + string.Concat(paquetes) + "</VerificaSolicitudDescargaResult></VerificaSolicitudDescargaResponse>");
        });

        app.MapPost("DescargaMasivaService.svc", async (HttpRequest solicitud) =>
        {
            if (!TokenValido(solicitud)) return Falla("a:InvalidSecurity", "Token no válido.");
            var idPaquete = (string?)(await LeerAsync(solicitud)).Descendants().First(e => e.Name.LocalName == "peticionDescarga").Attribute("IdPaquete") ?? "";
            var separador = idPaquete.LastIndexOf('_');
            if (separador < 0 || !Solicitudes.TryGetValue(idPaquete[..separador], out var guardada) || !int.TryParse(idPaquete[(separador + 1)..], out var numero))
                return Descarga("5004", "No se encontró la información", "");
            var archivos = guardada.Archivos.Skip((numero - 1) * ArchivosPorPaquete).Take(ArchivosPorPaquete).ToList();
            return Descarga("5000", "Solicitud Aceptada", Convert.ToBase64String(Zip(archivos, guardada.Metadata, idPaquete)));
        });
    }

    /// <summary>The data of a CFDI or retention XML that the filters use.</summary>
    private sealed record Leido(string Uuid, string RfcEmisor, string RfcReceptor, DateTime Fecha, string Nombre, string Total, string Tipo)
    {
        public static Leido De(string ruta)
        {
            var raiz = XDocument.Load(ruta).Root!;
            XElement? Hijo(string nombre) => raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre);
            var emisor = Hijo("Emisor");
            var receptor = Hijo("Receptor");
            var fecha = (string?)raiz.Attribute("Fecha") ?? (string?)raiz.Attribute("FechaExp") ?? "";
            return new Leido(
                (string?)Hijo("TimbreFiscalDigital")?.Attribute("UUID") ?? "",
                (string?)emisor?.Attribute("Rfc") ?? (string?)emisor?.Attribute("RfcE") ?? "",
                (string?)receptor?.Attribute("Rfc") ?? (string?)receptor?.Descendants().Select(e => e.Attribute("RfcR")).FirstOrDefault(a => a is not null) ?? "",
                DateTime.TryParse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : DateTime.MinValue,
                (string?)emisor?.Attribute("Nombre") ?? (string?)emisor?.Attribute("NomDenRazSocE") ?? "",
                (string?)raiz.Attribute("Total") ?? "0",
                (string?)raiz.Attribute("TipoDeComprobante") ?? "I");
        }
    }

    private static byte[] Zip(IReadOnlyList<string> archivos, bool metadata, string idPaquete)
    {
        using var memoria = new MemoryStream();
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
        {
            if (metadata)
            {
                var texto = new StringBuilder("Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion\r\n");
                foreach (var c in archivos.Select(Leido.De))
                    texto.Append($"{c.Uuid}~{c.RfcEmisor}~{c.Nombre}~{c.RfcReceptor}~~~{c.Fecha:yyyy-MM-dd HH:mm:ss}~{c.Fecha:yyyy-MM-dd HH:mm:ss}~{c.Total}~{c.Tipo}~1~\r\n");
                using var escritor = new StreamWriter(zip.CreateEntry(idPaquete + ".txt").Open(), Encoding.UTF8);
                escritor.Write(texto);
            }
            else
            {
                foreach (var ruta in archivos)
                    zip.CreateEntryFromFile(ruta, Path.GetFileName(ruta));
            }
        }
        return memoria.ToArray();
    }

    private static bool TokenValido(HttpRequest solicitud)
    {
        var autorizacion = solicitud.Headers.Authorization.ToString();
        const string prefijo = "WRAP access_token=\"";
        return autorizacion.StartsWith(prefijo, StringComparison.Ordinal) && autorizacion.EndsWith('"')
            && Tokens.ContainsKey(autorizacion[prefijo.Length..^1]);
    }

    private static async Task<XDocument> LeerAsync(HttpRequest solicitud) =>
        XDocument.Parse(await new StreamReader(solicitud.Body).ReadToEndAsync());

    private static IResult Sobre(string cuerpo, string encabezado = "") => Results.Text(
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>{encabezado}</s:Header><s:Body>{cuerpo}</s:Body></s:Envelope>",
        "text/xml; charset=utf-8");

    private static IResult Descarga(string codigo, string mensaje, string paquete) => Sobre(
        $"<RespuestaDescargaMasivaTercerosSalida xmlns=\"{Des}\"><Paquete>{paquete}</Paquete></RespuestaDescargaMasivaTercerosSalida>",
        $"<h:respuesta xmlns:h=\"{Des}\" CodEstatus=\"{codigo}\" Mensaje=\"{mensaje}\"/>");

    private static IResult Falla(string codigo, string texto) => Results.Text(
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>{codigo}</faultcode><faultstring>{texto}</faultstring></s:Fault></s:Body></s:Envelope>",
        "text/xml; charset=utf-8", statusCode: StatusCodes.Status500InternalServerError);
}
