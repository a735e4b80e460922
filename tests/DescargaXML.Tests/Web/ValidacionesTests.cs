/*
 * Posts the configuration form for a new company with only the first catalogue entry in
 * encendidas. It expects a redirect to that company's validations list.
 */
using System.Net;
using DescargaXML.Core.Validaciones;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ValidacionesTests(HostWeb host)
{
    [Fact]
    public async Task ConfigurarGuardaLasAlertasApagadas()
    {
        var empresa = SiembraPaginas.Empresa(host, "Validaciones de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Validaciones/Configurar?empresaId={empresa.Id}";
        // The first entry supplies both the name shown on the page and the key posted back.
        var primera = CatalogoValidaciones.Todas[0];

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Validaciones de prueba", html);
        Assert.Contains(primera.Nombre, html);

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["encendidas"] = primera.Clave });
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Equal($"/Validaciones?EmpresaId={empresa.Id}", respuesta.Headers.Location?.OriginalString);
        // The other entries are stored as disabled for this company, while the entry left on has
        // no disabled row.
        Assert.True(host.Con(db => db.ValidacionesDesactivadas.Any(v => v.EmpresaId == empresa.Id)));
        Assert.False(host.Con(db => db.ValidacionesDesactivadas.Any(v => v.EmpresaId == empresa.Id && v.Clave == primera.Clave)));
    }
}
