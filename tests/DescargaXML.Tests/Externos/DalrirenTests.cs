/*
 * Integration tests for the Dalriren documents client, run against the test servers from
 * ServidoresDePrueba. Crear wires one HttpClient through Intercepcion into both DalrirenSession
 * and DalrirenDocumentos with the same options, so every call, logins included, passes the
 * handler. The handler counts login requests and can replace a response. The tests check adding
 * documents and updating their status, error reporting, and that the session logs in once and
 * renews once when rejected.
 */
using System.Net;
using DescargaXML.Dalriren;
using Microsoft.Extensions.Options;

namespace DescargaXML.Tests.Externos;

public class DalrirenTests(ServidoresDePrueba servidores) : IClassFixture<ServidoresDePrueba>
{
    private const string Empresa = "6f0c2c3e-5a55-4d39-9a3b-0d1d2b3c4e5f";

    // The stand-in behind a handler the test can make answer one call in its own way.
    private sealed class Intercepcion : DelegatingHandler
    {
        /// <summary>
        /// Returning null passes the request on to the real server.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage?> Responder = _ => null;
        public int Logins;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage solicitud, CancellationToken ct)
        {
            // Logins are counted by path, so tests can see when the session logs in again.
            if (solicitud.RequestUri!.AbsolutePath.EndsWith("/sacisecurity")) Logins++;
            return Responder(solicitud) is { } propia ? Task.FromResult(propia) : base.SendAsync(solicitud, ct);
        }
    }

    private (DalrirenDocumentos, Intercepcion) Crear(string usuario = "descargaxml")
    {
        var intercepcion = new Intercepcion { InnerHandler = new HttpClientHandler() };
        var http = new HttpClient(intercepcion);
        var opciones = Options.Create(new DalrirenOptions { BaseUrl = servidores.Url + "/dalriren/", Usuario = usuario, Password = "secreto" });
        return (new DalrirenDocumentos(http, new DalrirenSession(http, opciones), opciones), intercepcion);
    }

    [Fact]
    public async Task AgregaActualizaYConsultaUnDocumento()
    {
        var (documentos, intercepcion) = Crear();
        var uuid = Guid.NewGuid().ToString();

        var guidDoc = await documentos.AgregarDocumentoAsync(Empresa, "CFDI", "<cfdi/>"u8.ToArray(), uuid + ".xml", default);
        Assert.False(string.IsNullOrEmpty(guidDoc));
        // Adding the same file again returns the same document GUID.
        Assert.Equal(guidDoc, await documentos.AgregarDocumentoAsync(Empresa, "CFDI", "<cfdi/>"u8.ToArray(), uuid + ".xml", default));
        await documentos.ActualizarEstatusAsync(Empresa, "CFDI", guidDoc!, "Timbrado", default);

        Assert.True(await documentos.ExisteCfdiAsync(uuid, default));
        Assert.False(await documentos.ExisteCfdiAsync(Guid.NewGuid().ToString(), default));
        // All the calls shared one login.
        Assert.Equal(1, intercepcion.Logins);
    }

    [Fact]
    public async Task LosErroresDeDalrirenSeReportan()
    {
        var (documentos, intercepcion) = Crear();

        var error = await Assert.ThrowsAsync<DalrirenApiException>(() =>
            documentos.AgregarDocumentoAsync("no-es-guid", "CFDI", "<cfdi/>"u8.ToArray(), "x.xml", default));
        // The server's error code 714 is carried in the message.
        Assert.Contains("714", error.Message);

        await Assert.ThrowsAsync<DalrirenApiException>(() =>
            documentos.ActualizarEstatusAsync(Empresa, "CFDI", Guid.NewGuid().ToString(), "Timbrado", default));

        // A 200 answer whose message is unexpected is still treated as a failure.
        intercepcion.Responder = s => s.RequestUri!.AbsolutePath.Contains("/files/")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""[{"guiddoc":"x","msg":"Otro mensaje"}]""") }
            : null;
        await Assert.ThrowsAsync<DalrirenApiException>(() =>
            documentos.AgregarDocumentoAsync(Empresa, "CFDI", "<cfdi/>"u8.ToArray(), "y.xml", default));

        // An empty user fails to log in. The add reports that failure, while ExisteCfdiAsync
        // returns false instead of throwing.
        var (sinUsuario, _) = Crear(usuario: "");
        Assert.Contains("Usuario o contraseña incorrectos",
            (await Assert.ThrowsAsync<DalrirenApiException>(() => sinUsuario.AgregarDocumentoAsync(Empresa, "CFDI", [], "z.xml", default))).Message);
        Assert.False(await sinUsuario.ExisteCfdiAsync(Guid.NewGuid().ToString(), default));
    }

    [Fact]
    public async Task UnaSesionRechazadaSeRenuevaUnaVez()
    {
        var (documentos, intercepcion) = Crear();
        var rechazos = 0;
        // The counter only advances on files requests because && short-circuits, so only the first
        // upload gets a 401.
        intercepcion.Responder = s => s.RequestUri!.AbsolutePath.Contains("/files/") && rechazos++ == 0
            ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
            : null;

        Assert.NotNull(await documentos.AgregarDocumentoAsync(Empresa, "CFDI", "<cfdi/>"u8.ToArray(), Guid.NewGuid() + ".xml", default));
        // The 401 led to one new login and a retry that succeeded.
        Assert.Equal(2, intercepcion.Logins);

        intercepcion.Responder = s => s.RequestUri!.AbsolutePath.Contains("/files/") ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : null;
        // A persistent 401 renews once more and then throws instead of looping, making three
        // logins in all.
        await Assert.ThrowsAsync<DalrirenApiException>(() =>
            documentos.AgregarDocumentoAsync(Empresa, "CFDI", "<cfdi/>"u8.ToArray(), "w.xml", default));
        Assert.Equal(3, intercepcion.Logins);
    }
}
