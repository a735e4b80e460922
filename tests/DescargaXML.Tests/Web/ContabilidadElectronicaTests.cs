/*
 * Covers the electronic accounting detail page for a single company, year and period. The first
 * test opens a period with no submissions and posts the Revisar handler, which must record an
 * IntentosPortalSat row of type ContabilidadElectronica for that company and year. The second test
 * shows that the period in the query is range-checked.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ContabilidadElectronicaTests(HostWeb host)
{
    [Fact]
    public async Task ElDetalleSeAbreYRevisarPideElEjercicio()
    {
        var empresa = SiembraPaginas.Empresa(host, "Contabilidad de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        // Period 6 of 2024 is inside the range, so this page opens; it is also reused as the page
        // the Revisar form is posted from.
        var pagina = $"/ContabilidadElectronica/Detalle?empresaId={empresa.Id}&ejercicio=2024&periodo=6";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Contabilidad de prueba · Contabilidad electrónica", html);
        Assert.Contains("No hay envíos registrados", html);

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["ejercicio"] = "2024", ["periodo"] = "6" },
            "/ContabilidadElectronica/Detalle?handler=Revisar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.True(host.Con(db => db.IntentosPortalSat.Any(i => i.EmpresaId == empresa.Id
            && i.TipoDocumento == TipoDocumentoPortalSat.ContabilidadElectronica && i.Ejercicio == 2024)));
    }

    [Fact]
    public async Task UnPeriodoFueraDeRangoNoExiste()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        // Period 14 is outside the accepted periods, so the page answers 404 instead of an empty
        // detail.
        var respuesta = await cliente.GetAsync($"/ContabilidadElectronica/Detalle?empresaId={empresa.Id}&ejercicio=2024&periodo=14");
        Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
    }
}
