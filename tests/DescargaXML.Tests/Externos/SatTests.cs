/*
 * Runs the SAT download clients end to end against the local servers from ServidoresDePrueba. Each
 * test writes XML documents into the fixture's "sat" folder. It then resolves a client from a
 * container whose DescargaMasiva:UrlBase points at the fixture's URL, and calls request, verify
 * and download in that order, handing each step's ids to the next. A freshly made self-signed
 * e.firma signs every call. The status test instead runs ConsultaEstatusSat over ManejadorPrueba,
 * checking both how the SOAP reply is read and what query string is sent.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ARSoftware.Cfdi.DescargaMasiva;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using DescargaXML.Sat;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Externos;

/// <summary>
/// xUnit builds one ServidoresDePrueba for the whole class and hands it to every instance, so
/// documents written by one test stay in the folder while the others run. The RFCs and dates chosen
/// keep each test's expected results the same whichever test runs first.
/// </summary>
public class SatTests(ServidoresDePrueba servidores) : IClassFixture<ServidoresDePrueba>
{
    /// <summary>
    /// Used as the certificate subject, as issuer or receiver in the saved documents, and as the
    /// requesting RFC, so the documents match the requests.
    /// </summary>
    private const string Rfc = "AAA010101AAA";

    // A self-signed e.firma the test makes: DER certificate and encrypted PKCS#8 key, as the SAT issues them.
    internal static CredencialesEfirma Efirma()
    {
        using var rsa = RSA.Create(2048);
        // The RFC goes into the subject under the OID attribute next to the common name, and
        // SHA-256 with PKCS#1 padding signs the certificate.
        var solicitud = new CertificateRequest($"CN=Prueba, OID.2.5.4.45={Rfc}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity starts a day back and runs a year ahead, so the certificate is already valid
        // when the calls are signed.
        using var certificado = solicitud.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The key is exported encrypted with AES-256-CBC and SHA-256 over 1000 iterations, and the
        // same password goes into CredencialesEfirma so the client can decrypt it.
        var llave = rsa.ExportEncryptedPkcs8PrivateKey("clave", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000));
        return new CredencialesEfirma(certificado.Export(X509ContentType.Cert), llave, "clave");
    }

    /// <summary>
    /// The "sat" subfolder exists once InitializeAsync has run. File names matter because the
    /// package assertions compare zip entry names with them.
    /// </summary>
    private void Guardar(string nombre, string xml) => File.WriteAllText(Path.Combine(servidores.Carpeta, "sat", nombre), xml);

    /// <summary>
    /// A minimal CFDI 4.0 where only the date, the issuer and receiver RFCs and the timbre UUID
    /// vary; the total and the voucher type are fixed.
    /// </summary>
    private static string Cfdi(string uuid, string emisor, string receptor, string fecha) =>
        $"""<cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Fecha="{fecha}" Total="116.00" TipoDeComprobante="I"><cfdi:Emisor Rfc="{emisor}" Nombre="Emisor"/><cfdi:Receptor Rfc="{receptor}"/><cfdi:Complemento><tfd:TimbreFiscalDigital UUID="{uuid}"/></cfdi:Complemento></cfdi:Comprobante>""";

    /// <summary>
    /// The in-memory setting makes the library and both clients talk to the local servers. The
    /// caller owns and disposes the provider.
    /// </summary>
    private ServiceProvider Servicios() => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DescargaMasiva:UrlBase"] = servidores.Url }).Build())
        .AddCfdiDescargaMasivaServices()
        .AddTransient<SatDescargaMasivaClient>()
        .AddTransient<SatRetencionesClient>()
        .BuildServiceProvider();

    /// <summary>
    /// Returns the entry file names in archive order, without folders, so an assertion can compare
    /// the whole list at once.
    /// </summary>
    private static string[] Entradas(byte[] zip)
    {
        using var archivo = new ZipArchive(new MemoryStream(zip));
        return archivo.Entries.Select(e => e.Name).ToArray();
    }

    [Fact]
    public async Task ElCicloDeDescargaMasivaSolicitaVerificaYDescarga()
    {
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        Guardar(uuid + ".xml", Cfdi(uuid, Rfc, "XAXX010101000", "2026-03-10T12:00:00"));
        // Same issuer, but dated two months later and outside the requested range, so it must not
        // appear in the package.
        Guardar("fuera.xml", Cfdi(Guid.NewGuid().ToString(), Rfc, "XAXX010101000", "2026-05-10T12:00:00"));
        using var servicios = Servicios();
        var cliente = servicios.GetRequiredService<SatDescargaMasivaClient>();
        var efirma = Efirma();

        var solicitud = await cliente.SolicitarDescargaAsync(efirma, Rfc, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), TipoSolicitud.Emitidas, default);
        Assert.True(solicitud.Exito, solicitud.Mensaje);

        var verificacion = await cliente.VerificarSolicitudAsync(efirma, Rfc, solicitud.IdSolicitud!, default);
        Assert.Equal(EstadoSolicitudSat.Terminada, verificacion.Estado);

        // Assert.Single both requires exactly one package and returns its id.
        var paquete = await cliente.DescargarPaqueteAsync(efirma, Rfc, Assert.Single(verificacion.IdsPaquetes), default);
        Assert.Equal([uuid + ".xml"], Entradas(paquete));

        // Received CFDI go through the envelope the client signs itself; nothing matches, so the SAT has no information.
        var recibidos = await cliente.SolicitarDescargaAsync(efirma, Rfc, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), TipoSolicitud.Recibidas, default,
            EstadoComprobante.Vigente);
        // Compared as a tuple so a failure shows both flags. A request with no matches is reported
        // through SinInformacion rather than as a plain failure.
        Assert.Equal((false, true), (recibidos.Exito, recibidos.SinInformacion));

        var porFolio = await cliente.SolicitarDescargaFolioAsync(efirma, Rfc, uuid, default);
        Assert.True(porFolio.Exito, porFolio.Mensaje);
        // An unknown request id comes back as Rechazada, not as an exception.
        Assert.Equal(EstadoSolicitudSat.Rechazada, (await cliente.VerificarSolicitudAsync(efirma, Rfc, "NO-EXISTE", default)).Estado);
    }

    [Fact]
    public async Task ElCicloDeRetencionesSolicitaVerificaYDescarga()
    {
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        // The receiver is Rfc and FechaExp falls inside the requested range, so this retention is
        // the one expected in the package.
        Guardar("ret-" + uuid + ".xml",
            $"""<retenciones:Retenciones xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/2" FechaExp="2026-04-02T10:00:00"><retenciones:Emisor RfcE="BBB010101BBB"/><retenciones:Receptor><retenciones:Nacional RfcR="{Rfc}"/></retenciones:Receptor><retenciones:Complemento><tfd:TimbreFiscalDigital xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" UUID="{uuid}"/></retenciones:Complemento></retenciones:Retenciones>""");
        // A CFDI with the same receiver and date. It must stay out of the retention package, which
        // shows that this service returns only retention documents.
        Guardar("cfdi-" + uuid + ".xml", Cfdi(Guid.NewGuid().ToString(), "BBB010101BBB", Rfc, "2026-04-02T10:00:00"));
        using var servicios = Servicios();
        var cliente = servicios.GetRequiredService<SatRetencionesClient>();
        var efirma = Efirma();

        var solicitud = await cliente.SolicitarAsync(efirma, Rfc, new DateTime(2026, 4, 1), new DateTime(2026, 4, 30), TipoSolicitud.Recibidas, EstadoComprobante.Vigente, default);
        Assert.True(solicitud.Exito, solicitud.Mensaje);
        var verificacion = await cliente.VerificarAsync(efirma, Rfc, solicitud.IdSolicitud!, default);
        Assert.Equal(EstadoSolicitudSat.Terminada, verificacion.Estado);
        Assert.Equal(["ret-" + uuid + ".xml"], Entradas(await cliente.DescargarPaqueteAsync(efirma, Rfc, verificacion.IdsPaquetes[0], default)));

        // For retentions, an unknown package id surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.DescargarPaqueteAsync(efirma, Rfc, "NO-EXISTE_01", default));
    }

    [Fact]
    public async Task LaConsultaDeEstatusLeeVigenteCanceladoYNoEncontrado()
    {
        // One Estado value per call, in call order. "Otro" is a value the reader does not
        // recognise.
        var respuestas = new Queue<string>(["Vigente", "Cancelado", "No Encontrado", "Otro"]);
        // The responder dequeues on every request, so the calls below must match the queue; a
        // fifth call would make Dequeue throw.
        var manejador = new ManejadorPrueba(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent($"""<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><ConsultaResponse xmlns="http://tempuri.org/"><ConsultaResult xmlns:a="x"><a:CodigoEstatus>S - Comprobante obtenido satisfactoriamente.</a:CodigoEstatus><a:Estado>{respuestas.Dequeue()}</a:Estado><a:EstatusCancelacion/></ConsultaResult></ConsultaResponse></s:Body></s:Envelope>"""),
        });
        var consulta = new ConsultaEstatusSat(manejador.Cliente());

        Assert.Equal(EstadoSat.Vigente, (await consulta.ConsultarAsync(Rfc, "XAXX010101000", 1234.5m, "abc", default)).Estado);
        Assert.Equal(EstadoSat.Cancelado, (await consulta.ConsultarAsync(Rfc, "XAXX010101000", 1, "abc", default)).Estado);
        Assert.Equal(EstadoSat.NoEncontrado, (await consulta.ConsultarAsync(Rfc, "XAXX010101000", 1, "abc", default)).Estado);
        // An unrecognised Estado surfaces as FormatException rather than as a default state.
        await Assert.ThrowsAsync<FormatException>(() => consulta.ConsultarAsync(Rfc, "XAXX010101000", 1, "abc", default));
        // Only the first call's body is checked. Every & in it becomes &amp; before matching, so
        // the body must hold literal & separators. The total is padded to ten integer digits and
        // six decimals, so 1234.5 becomes 0000001234.500000, and the id is upper-cased.
        Assert.Contains("?re=AAA010101AAA&amp;rr=XAXX010101000&amp;tt=0000001234.500000&amp;id=ABC", manejador.Recibidas[0].Cuerpo.Replace("&", "&amp;"));
    }
}
