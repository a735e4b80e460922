/*
 * Uses a signed-in client to check that the contract page names the bundled components and their
 * licences. It also checks that the Texto handler returns a licence text by file name and refuses
 * every other name.
 */
using System.Net;

namespace DescargaXML.Tests.Web;

/// <summary>/Licencia/Contrato: the contract and the third-party licences.</summary>
[Collection(ColeccionWeb.Nombre)]
public class LicenciaTests(HostWeb host)
{
    [Fact]
    public async Task ElContratoListaLosComponentesYSirveSoloSusTextos()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = WebUtility.HtmlDecode(await cliente.GetStringAsync("/Licencia/Contrato"));
        Assert.Contains("Contrato de uso", pagina);
        Assert.Contains("Hangfire", pagina);
        Assert.Contains("LGPL-3.0", pagina);
        Assert.Contains("Ayuda de esta página", pagina);

        var texto = await cliente.GetAsync("/Licencia/Contrato?handler=Texto&archivo=GPL-3.0.txt");
        Assert.Equal(HttpStatusCode.OK, texto.StatusCode);
        Assert.Contains("GNU GENERAL PUBLIC LICENSE", await texto.Content.ReadAsStringAsync());

        // A name that climbs out with an encoded ../ and an empty name must both answer 404 rather
        // than return a file.
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/Licencia/Contrato?handler=Texto&archivo=..%2Fcomponentes.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/Licencia/Contrato?handler=Texto&archivo=")).StatusCode);
    }
}
