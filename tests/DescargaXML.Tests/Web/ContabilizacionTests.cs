using System.Net;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ContabilizacionTests(HostWeb host)
{
    [Fact]
    public async Task UnTokenDesconocidoNoEntregaNada()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var respuesta = await cliente.GetAsync("/Contabilizacion/DescargarTxt?id=" + Guid.NewGuid().ToString("N"));
        Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
        Assert.Equal("no-store", respuesta.Headers.CacheControl?.ToString());
    }
}
