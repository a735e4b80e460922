/*
 * Tests the signed-in user's own account pages: notice settings, password change and personal
 * data. Each test creates its own accountant through ServicioUsuarios with a shared password and
 * signs in as that user, so changes never reach the admin or other tests' accounts. Failed posts
 * are expected as 200 with their message, successful ones as redirects whose result is checked in
 * the database or on the page reloaded afterwards.
 */
using System.Net;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class CuentaTests(HostWeb host)
{
    private const string Clave = "Clave-cuenta-2026";

    private static async Task<string> TextoAsync(HttpClient cliente, string pagina) =>
        WebUtility.HtmlDecode(await cliente.GetStringAsync(pagina));

    private static async Task<string> TextoAsync(HttpResponseMessage respuesta) =>
        WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());

    /// <summary>A new accountant of its own, so each test changes only its own account.</summary>
    private async Task<(int Id, string Nombre)> UsuarioAsync(string nombre)
    {
        // ServicioUsuarios is resolved from a fresh scope rather than from the host's root
        // provider.
        using var alcance = host.Services.CreateScope();
        var usuarios = alcance.ServiceProvider.GetRequiredService<ServicioUsuarios>();
        // The password is passed twice as password and confirmation; the creator is the user Id
        // from SiembraPaginas, and the optional data fields are left null.
        var resultado = await usuarios.CrearAsync(nombre, Clave, Clave,
            new DatosUsuario("Cuenta", "De Prueba", null, null, null, RolUsuario.Contador, null),
            SiembraPaginas.UsuarioId(host), CancellationToken.None);
        // If creation fails, the service's error text becomes the assertion message.
        Assert.True(resultado.Exito, resultado.Error);
        // The new Id is read back by the unique user name, because the test only asserts the
        // result's Exito and Error.
        return (host.Con(db => db.Usuarios.Single(u => u.NombreUsuario == nombre).Id), nombre);
    }

    [Fact]
    public async Task LosAvisosSeGuardanYAvisanQueFaltaElCorreo()
    {
        var (id, nombre) = await UsuarioAsync("avisos-v2");
        using var cliente = await host.ClienteConSesionAsync(nombre, Clave);
        // The account was created without an email, so the page warns that notices cannot be sent
        // to it.
        Assert.Contains("Tu cuenta no tiene correo", await TextoAsync(cliente, "/Cuenta/Avisos"));

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Avisos",
            new() { ["Frecuencia"] = "Semanal", ["Media"] = "true", ["Baja"] = "false" });
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        var usuario = host.Con(db => db.Usuarios.Single(u => u.Id == id));
        Assert.Equal(FrecuenciaAvisos.Semanal, usuario.FrecuenciaAvisos);
        Assert.True(usuario.AvisosMedia);
        Assert.False(usuario.AvisosBaja);
        Assert.Contains("Tus avisos quedaron guardados.", await TextoAsync(cliente, "/Cuenta/Avisos"));
    }

    [Fact]
    public async Task LaContrasenaPideLaActualYSeCambia()
    {
        var (_, nombre) = await UsuarioAsync("contrasena-v2");
        using var cliente = await host.ClienteConSesionAsync(nombre, Clave);
        Assert.Contains("Contraseña actual", await TextoAsync(cliente, "/Cuenta/Contrasena"));

        // A wrong current password is refused even though the new password and its confirmation
        // match.
        var mala = await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Contrasena",
            new() { ["Actual"] = "no-es-la-clave", ["Nueva"] = "Clave-nueva-2026", ["Confirmar"] = "Clave-nueva-2026" });
        Assert.Equal(HttpStatusCode.OK, mala.StatusCode);
        Assert.Contains("La contraseña actual no es correcta.", await TextoAsync(mala));

        var buena = await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Contrasena",
            new() { ["Actual"] = Clave, ["Nueva"] = "Clave-nueva-2026", ["Confirmar"] = "Clave-nueva-2026" });
        Assert.Equal(HttpStatusCode.Redirect, buena.StatusCode);
        Assert.Contains("Tu contraseña se cambió.", await TextoAsync(cliente, "/Cuenta/Contrasena"));
        // Signing in again with the new password puts the change through a real login.
        using var otra = await host.ClienteConSesionAsync(nombre, "Clave-nueva-2026");
    }

    [Fact]
    public async Task LosDatosSeGuardanYRechazanUnCorreoMalo()
    {
        var (id, nombre) = await UsuarioAsync("datos-v2");
        using var cliente = await host.ClienteConSesionAsync(nombre, Clave);
        var html = await TextoAsync(cliente, "/Cuenta/Datos");
        Assert.Contains("De Prueba", html);

        // Only the email is invalid; the name fields are the same as the stored values, so the
        // refusal comes from the email alone.
        var malo = await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Datos",
            new() { ["Nombre"] = "Cuenta", ["Apellidos"] = "De Prueba", ["Correo"] = "no-es-correo" });
        Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
        Assert.Contains("El correo no es válido.", await TextoAsync(malo));

        var bueno = await HostWeb.EnviarFormularioAsync(cliente, "/Cuenta/Datos",
            new() { ["Nombre"] = "Renombrada", ["Apellidos"] = "De Prueba", ["Correo"] = "datos-v2@ejemplo.mx", ["Telefono"] = "55 1234 5678" });
        Assert.Equal(HttpStatusCode.Redirect, bueno.StatusCode);
        var usuario = host.Con(db => db.Usuarios.Single(u => u.Id == id));
        Assert.Equal("Renombrada", usuario.Nombre);
        Assert.Equal("datos-v2@ejemplo.mx", usuario.Correo);
    }
}
