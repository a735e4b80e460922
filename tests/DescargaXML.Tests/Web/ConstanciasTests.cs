/*
 * Checks the tax-status certificate page: a company seeded with a known name shows up under a
 * filter for its Id, and the Bajar handler records a download request. The request is an
 * IntentosPortalSat row of type Constancia for that company, and the redirected page confirms it.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ConstanciasTests(HostWeb host)
{
    [Fact]
    public async Task LaPaginaMuestraLaEmpresaYBajarPideLaConstancia()
    {
        var empresa = SiembraPaginas.Empresa(host, "Constancias de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Constancias?Filtrado=true&EmpresaIds={empresa.Id}";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Constancias de prueba", html);
        Assert.Contains(empresa.Rfc, html);

        // The filter fields are posted again beside empresaId, so the handler gets the same filter
        // the page was opened with.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["Filtrado"] = "true", ["EmpresaIds"] = empresa.Id.ToString() },
            "/Constancias?handler=Bajar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.True(host.Con(db => db.IntentosPortalSat.Any(i => i.EmpresaId == empresa.Id && i.TipoDocumento == TipoDocumentoPortalSat.Constancia)));
        Assert.Contains("Descarga solicitada", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }
}
