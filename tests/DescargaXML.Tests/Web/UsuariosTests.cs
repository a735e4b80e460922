/*
 * Creates a user through the Usuarios page. A mismatched confirmation must redisplay the form
 * without inserting anything. A matching one must redirect and store the given role and email.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class UsuariosTests(HostWeb host)
{
    [Fact]
    public async Task ElAltaCreaElUsuarioYRechazaContrasenasDistintas()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var lista = WebUtility.HtmlDecode(await cliente.GetStringAsync("/Usuarios"));
        Assert.Contains(HostWeb.Admin, lista);
        Assert.Contains("Nuevo usuario", lista);
        Assert.Contains("Nuevo equipo", WebUtility.HtmlDecode(await cliente.GetStringAsync("/Usuarios?Pestana=equipos")));

        // Builds the create form. Only the confirmation varies, and Rol is sent as the enum's
        // integer value.
        Dictionary<string, string> Campos(string confirmar) => new()
        {
            ["NuevoUsuario"] = "alta-v2", ["NuevaPassword"] = "Clave-alta-2026", ["ConfirmarPassword"] = confirmar,
            ["Nuevo.Nombre"] = "Alta", ["Nuevo.Apellidos"] = "Por Usuarios", ["Nuevo.Puesto"] = "Auxiliar",
            ["Nuevo.Correo"] = "alta-v2@ejemplo.mx", ["Nuevo.Rol"] = ((int)RolUsuario.Supervisor).ToString(),
        };

        var mala = await HostWeb.EnviarFormularioAsync(cliente, "/Usuarios", Campos("Otra-clave-2026"), "/Usuarios?handler=Crear");
        Assert.Equal(HttpStatusCode.OK, mala.StatusCode);
        Assert.Contains("La contraseña y su confirmación no coinciden.", WebUtility.HtmlDecode(await mala.Content.ReadAsStringAsync()));
        // No row exists after the rejected submit, so the password check runs before anything is
        // saved.
        Assert.False(host.Con(db => db.Usuarios.Any(u => u.NombreUsuario == "alta-v2")));

        var buena = await HostWeb.EnviarFormularioAsync(cliente, "/Usuarios", Campos("Clave-alta-2026"), "/Usuarios?handler=Crear");
        Assert.Equal(HttpStatusCode.Redirect, buena.StatusCode);
        // Single also proves that the successful submit created exactly one row with that name.
        var creado = host.Con(db => db.Usuarios.Single(u => u.NombreUsuario == "alta-v2"));
        Assert.Equal(RolUsuario.Supervisor, creado.Rol);
        Assert.Equal("alta-v2@ejemplo.mx", creado.Correo);
        Assert.Contains("alta-v2", WebUtility.HtmlDecode(await cliente.GetStringAsync("/Usuarios")));
    }
}
