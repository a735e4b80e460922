/*
 * Checks password sign-in, lockout after repeated failures and the second-factor code step, each
 * on its own client with redirects turned off. Users are written straight into the database with a
 * hashed password, so no page is needed to create them.
 */
using System.Net;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class SesionTests(HostWeb host)
{
    private HttpClient Cliente() => host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static Task<HttpResponseMessage> EntrarAsync(HttpClient cliente, string usuario, string clave) =>
        HostWeb.EnviarFormularioAsync(cliente, "/Login", new() { ["Usuario"] = usuario, ["Password"] = clave });

    [Fact]
    public async Task ElInicioDeSesionAceptaLaClaveCuentaLosFallosYBloquea()
    {
        using var cliente = Cliente();
        // The admin signs in, reaches a protected page, signs out, and is then sent back to
        // /Login.
        Assert.Equal(HttpStatusCode.Redirect, (await EntrarAsync(cliente, HostWeb.Admin, HostWeb.ClaveAdmin)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/Cuenta/Datos")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Datos", [], "/Logout")).StatusCode);
        Assert.StartsWith("/Login", (await cliente.GetAsync("/Cuenta/Datos")).Headers.Location?.PathAndQuery);

        using var otro = Cliente();
        var usuario = CrearUsuario("contador1", "Clave#segura1");
        // Each of the MaximoFallos wrong passwords redisplays the form with 200 and the same
        // generic message.
        for (var i = 1; i <= ServicioInicioSesion.MaximoFallos; i++)
        {
            var malo = await EntrarAsync(otro, "contador1", "mala");
            Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
            Assert.Contains("Usuario o contraseña incorrectos", WebUtility.HtmlDecode(await malo.Content.ReadAsStringAsync()));
        }
        // After the last failure a lock expiry is recorded. From then on even the correct password
        // gets 200, not the redirect of a normal sign-in.
        Assert.NotNull(host.Con(db => db.Usuarios.Single(u => u.Id == usuario).BloqueadoHastaUtc));
        Assert.Equal(HttpStatusCode.OK, (await EntrarAsync(otro, "contador1", "Clave#segura1")).StatusCode);
    }

    [Fact]
    public async Task ConSegundoFactorPideElCodigo()
    {
        var usuario = CrearUsuario("contador2", "Clave#segura2");
        var secreto = Totp.GenerarSecreto();
        using (var alcance = host.Services.CreateScope())
        {
            // The factor is activated through the service with the current code, before any login.
            var activado = await alcance.ServiceProvider.GetRequiredService<ServicioSegundoFactor>()
                .ActivarAsync(usuario, secreto, Totp.Calcular(secreto, Totp.Paso(DateTimeOffset.UtcNow)), null, default);
            Assert.True(activado.Exito);
        }

        using var cliente = Cliente();
        Assert.Equal("/Login/Codigo", (await EntrarAsync(cliente, "contador2", "Clave#segura2")).Headers.Location?.OriginalString);
        // After the password alone the user is not signed in, so protected pages still redirect to
        // /Login.
        Assert.StartsWith("/Login", (await cliente.GetAsync("/Cuenta/Datos")).Headers.Location?.PathAndQuery);

        var malo = await HostWeb.EnviarFormularioAsync(cliente, "/Login/Codigo", new() { ["Codigo"] = "000000" });
        Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
        // Uses the code for the next time step, and the redirect below requires the server to
        // accept it.
        var codigo = Totp.Calcular(secreto, Totp.Paso(DateTimeOffset.UtcNow) + 1);
        Assert.Equal(HttpStatusCode.Redirect, (await HostWeb.EnviarFormularioAsync(cliente, "/Login/Codigo", new() { ["Codigo"] = codigo })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/Cuenta/Datos")).StatusCode);
    }

    /// <summary>
    /// Inserts an active Contador straight into Usuarios and hashes the password with
    /// PasswordHasher&lt;Usuario&gt; for that same instance. Returns the Id filled in by
    /// SaveChanges.
    /// </summary>
    private int CrearUsuario(string nombre, string clave) => host.Con(db =>
    {
        var usuario = new Usuario { NombreUsuario = nombre, Activo = true, Rol = RolUsuario.Contador };
        usuario.PasswordHash = new PasswordHasher<Usuario>().HashPassword(usuario, clave);
        db.Usuarios.Add(usuario);
        db.SaveChanges();
        return usuario.Id;
    });
}
