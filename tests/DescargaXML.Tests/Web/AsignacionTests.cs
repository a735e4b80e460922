/*
 * Exercises the page that assigns a responsible accountant to a company, through a real HTTP
 * client with a signed-in session. Each test seeds its own company through SiembraPaginas and
 * reads the result back from the database through host.Con. Saving is a form post to the Guardar
 * handler that answers with a redirect, and the follow-up page carries the outcome message.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class AsignacionTests(HostWeb host)
{
    [Fact]
    public async Task GuardarNombraAlResponsable()
    {
        var empresa = SiembraPaginas.Empresa(host, "Asignación de prueba");
        var contador = host.Con(db =>
        {
            var u = new Usuario { NombreUsuario = "asignable" + empresa.Id, Activo = true, Rol = RolUsuario.Contador };
            db.Usuarios.Add(u);
            db.SaveChanges();
            return u.Id;
        });
        using var cliente = await host.ClienteConSesionAsync();

        var html = await SiembraPaginas.LeerAsync(cliente, "/Asignacion");
        Assert.Contains(empresa.Rfc, html);
        Assert.Contains("asignable" + empresa.Id, html);

        // ResponsableFila carries the user Id as text; empresaId picks the row whose responsible
        // person changes.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Asignacion",
            new() { ["empresaId"] = empresa.Id.ToString(), ["ResponsableFila"] = contador.ToString() }, "/Asignacion?handler=Guardar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Equal(contador, host.Con(db => db.Empresas.Single(e => e.Id == empresa.Id).ResponsableId));
        Assert.Contains("Guardado.", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }

    [Fact]
    public async Task GuardarConUnResponsableQueNoExisteMuestraElError()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Asignacion",
            new() { ["empresaId"] = empresa.Id.ToString(), ["ResponsableFila"] = "999999" }, "/Asignacion?handler=Guardar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Contains("alert-danger", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
        Assert.Null(host.Con(db => db.Empresas.Single(e => e.Id == empresa.Id).ResponsableId));
    }
}
