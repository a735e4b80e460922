/*
 * Drives the login steps through the test host with redirects turned off, so each step is judged
 * by its status code and Location header. Form tokens and the second-factor secret are scraped
 * from the rendered HTML with regular expressions. The secret is decoded locally, so the test can
 * compute the time-based code it submits.
 */
using System.Net;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

/// <summary>/Login and its second-factor steps.</summary>
[Collection(ColeccionWeb.Nombre)]
public class LoginTests(HostWeb host)
{
    private const string Clave = "Clave-login-2026";

    private HttpClient Cliente() => host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static async Task<string> TextoAsync(HttpResponseMessage respuesta) =>
        WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());

    [Fact]
    public async Task ElFormularioPideUsuarioYContrasena()
    {
        using var cliente = Cliente();
        var pagina = WebUtility.HtmlDecode(await cliente.GetStringAsync("/Login"));
        Assert.Contains("name=\"Usuario\"", pagina);
        Assert.Contains("name=\"Password\"", pagina);

        // Empty fields redisplay the form with 200 and both required-field messages instead of
        // redirecting.
        var vacio = await HostWeb.EnviarFormularioAsync(cliente, "/Login", new() { ["Usuario"] = "", ["Password"] = "" });
        Assert.Equal(HttpStatusCode.OK, vacio.StatusCode);
        var texto = await TextoAsync(vacio);
        Assert.Contains("El usuario es obligatorio.", texto);
        Assert.Contains("La contraseña es obligatoria.", texto);

        // A valid login that carries a local ReturnUrl must redirect straight to it.
        var conRetorno = await HostWeb.EnviarFormularioAsync(cliente, "/Login?ReturnUrl=%2FPrivacy",
            new() { ["Usuario"] = HostWeb.Admin, ["Password"] = HostWeb.ClaveAdmin, ["ReturnUrl"] = "/Privacy" });
        Assert.Equal("/Privacy", conRetorno.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task ElSegundoFactorExigidoSeActivaAlEntrar()
    {
        using (var alcance = host.Services.CreateScope())
        {
            var usuarios = alcance.ServiceProvider.GetRequiredService<ServicioUsuarios>();
            var creado = await usuarios.CrearAsync("exigido-v1", Clave, Clave,
                new DatosUsuario("Exigido", "De Prueba", null, null, null, RolUsuario.Contador, null),
                SiembraPaginas.UsuarioId(host), CancellationToken.None);
            Assert.True(creado.Exito, creado.Error);
        }
        // The requirement is switched on directly in the database after the account exists. The
        // first login therefore finds a second factor required but none set up.
        host.Con(db =>
        {
            db.Usuarios.Single(u => u.NombreUsuario == "exigido-v1").ExigirSegundoFactor = true;
            return db.SaveChanges();
        });

        using var cliente = Cliente();
        var entrada = await HostWeb.EnviarFormularioAsync(cliente, "/Login", new() { ["Usuario"] = "exigido-v1", ["Password"] = Clave });
        // The password is accepted, but no factor is active yet, so login sends the user to
        // enrolment instead of signing in.
        Assert.Equal("/Login/ActivarSegundoFactor", entrada.Headers.Location?.OriginalString);

        var alta = WebUtility.HtmlDecode(await cliente.GetStringAsync("/Login/ActivarSegundoFactor"));
        Assert.Contains("data:image/png;base64,", alta);
        // The page shows the secret in Base32, and decoding it gives the raw key bytes that
        // Totp.Calcular takes.
        var secreto = DeBase32(Regex.Match(alta, "id=\"dx-sf-secreto\">([A-Z2-7]+)<").Groups[1].Value);
        // The hidden Token value is read once and posted back with both the empty attempt and the
        // valid one.
        var token = Regex.Match(alta, "name=\"Token\" value=\"([^\"]+)\"").Groups[1].Value;

        var vacio = await HostWeb.EnviarFormularioAsync(cliente, "/Login/ActivarSegundoFactor",
            new() { ["Token"] = token, ["Codigo"] = "" });
        Assert.Contains("Escribe el código de seis dígitos.", await TextoAsync(vacio));

        var codigo = Totp.Calcular(secreto, Totp.Paso(DateTimeOffset.UtcNow));
        var activado = await HostWeb.EnviarFormularioAsync(cliente, "/Login/ActivarSegundoFactor",
            new() { ["Token"] = token, ["Codigo"] = codigo });
        Assert.Equal(HttpStatusCode.OK, activado.StatusCode);
        Assert.Contains("Códigos de recuperación", await TextoAsync(activado));
        Assert.True(host.Con(db => db.Usuarios.Single(u => u.NombreUsuario == "exigido-v1").SegundoFactorActivo));
        // Finishing enrolment also completes the sign-in, so a protected page now answers 200.
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/Privacy")).StatusCode);
    }

    [Fact]
    public async Task ElCodigoSinPasoPrevioVuelveALaEntradaYVacioSeRechaza()
    {
        using var cliente = Cliente();
        // Without a password step first, the code page sends the visitor back to /Login.
        Assert.StartsWith("/Login", (await cliente.GetAsync("/Login/Codigo")).Headers.Location?.OriginalString);

        var html = await cliente.GetStringAsync("/Login");
        // /Login/Codigo only redirects on GET, so there is no form to read from it. The
        // antiforgery token is taken from the /Login form instead, HTML-decoded, and posted by
        // hand.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var vacio = await cliente.PostAsync("/Login/Codigo", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Codigo"] = "",
            ["__RequestVerificationToken"] = WebUtility.HtmlDecode(token),
        }));
        Assert.Equal(HttpStatusCode.OK, vacio.StatusCode);
        Assert.Contains("Escribe el código.", await TextoAsync(vacio));
    }

    /// <summary>
    /// Decodes Base32 by packing five bits per character into bufer and adding a byte whenever
    /// eight or more bits are waiting; bits left over at the end are dropped. For example, "ME"
    /// gives 12 and then 4: bufer becomes 12, then 12&lt;&lt;5|4 = 388 with 10 bits, so the byte
    /// 388&gt;&gt;2 = 97 is added and 2 bits remain. The regex that feeds it captures only alphabet
    /// characters, so IndexOf always finds a match.
    /// </summary>
    private static byte[] DeBase32(string texto)
    {
        const string alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int bufer = 0, bits = 0;
        foreach (var c in texto)
        {
            bufer = (bufer << 5) | alfabeto.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(bufer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }
}
