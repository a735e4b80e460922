using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DespachoTests(HostWeb host)
{
    [Theory]
    [InlineData("resumen")]
    [InlineData("lista")]
    [InlineData("columnas")]
    [InlineData("calendario")]
    [InlineData("horas")]
    public async Task CadaVistaAbre(string vista)
    {
        SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        var respuesta = await cliente.GetAsync("/Despacho?Vista=" + vista);
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        var html = await respuesta.Content.ReadAsStringAsync();
        Assert.Contains("id=\"pend-atender\"", html);
        Assert.Contains("id=\"pend-nuevo\"", html);
    }

    [Fact]
    public async Task NuevoPendienteManualSeGuardaYSeVeEnLaLista()
    {
        var empresa = SiembraPaginas.Empresa(host, "Cliente con pendiente");
        using var cliente = await host.ClienteConSesionAsync();
        var titulo = "Conciliar bancos " + Guid.NewGuid().ToString("N")[..6];

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Despacho?Vista=lista", new()
        {
            ["nuevoEmpresaId"] = empresa.Id.ToString(), ["nuevoTitulo"] = titulo, ["nuevoVence"] = "2030-01-31",
            ["nuevoSeveridad"] = nameof(SeveridadPendiente.Media), ["Vista"] = "lista", ["Alcance"] = "todos",
        }, "/Despacho?handler=NuevoManual");

        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.True(host.Con(db => db.Pendientes.Any(p => p.EmpresaId == empresa.Id && p.Titulo == titulo)));
        var html = await cliente.GetStringAsync($"/Despacho?Vista=lista&Alcance=todos&EmpresaIds={empresa.Id}&Desde=2029-01&Hasta=2030-12");
        Assert.Contains(titulo, html);
    }

    [Fact]
    public async Task NuevoPendienteSinTituloNoSeGuarda()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Despacho?Vista=lista", new()
        {
            ["nuevoEmpresaId"] = empresa.Id.ToString(), ["nuevoTitulo"] = "", ["nuevoVence"] = "2030-01-31",
            ["nuevoSeveridad"] = nameof(SeveridadPendiente.Media), ["Vista"] = "lista",
        }, "/Despacho?handler=NuevoManual");

        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.False(host.Con(db => db.Pendientes.Any(p => p.EmpresaId == empresa.Id)));
        var final = WebUtility.HtmlDecode(await cliente.GetStringAsync(respuesta.Headers.Location!.OriginalString));
        Assert.Contains("Escribe el título.", final);
    }
}
