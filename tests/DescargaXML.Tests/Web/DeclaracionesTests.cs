/*
 * Drives the declarations detail page through a signed-in client. It reads the page for a company,
 * the Mensual family and a period, then posts its Revisar handler and checks in the database
 * whether a SAT portal attempt was recorded. Each test seeds its own company, so the attempt
 * queries filter by that company's Id and do not depend on other tests sharing the host.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DeclaracionesTests(HostWeb host)
{
    [Fact]
    public async Task ElDetalleSeAbreYRevisarPideElMesVencido()
    {
        var empresa = SiembraPaginas.Empresa(host, "Declaraciones de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Declaraciones/Detalle?empresaId={empresa.Id}&familia=Mensual&ejercicio=2024&periodo=5";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        // Period 5 of ejercicio 2024 in the Mensual family is rendered as "mayo 2024" after the
        // company name.
        Assert.Contains("Declaraciones de prueba · Mensual · mayo 2024", html);

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["Familia"] = "Mensual", ["ejercicio"] = "2024", ["periodo"] = "5" },
            "/Declaraciones/Detalle?handler=Revisar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        // A redirect alone proves little; the stored attempt with DeclaracionMensual, 2024 and
        // PeriodoDesde 5 shows that the handler recorded the request.
        Assert.True(host.Con(db => db.IntentosPortalSat.Any(i => i.EmpresaId == empresa.Id
            && i.TipoDocumento == TipoDocumentoPortalSat.DeclaracionMensual && i.Ejercicio == 2024 && i.PeriodoDesde == 5)));
    }

    [Fact]
    public async Task UnEjercicioAnteriorA2022SoloAvisa()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Declaraciones/Detalle?empresaId={empresa.Id}&familia=Mensual&ejercicio=2021&periodo=5";

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["Familia"] = "Mensual", ["ejercicio"] = "2021", ["periodo"] = "5" },
            "/Declaraciones/Detalle?handler=Revisar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Contains("El portal del SAT solo consulta desde 2022.", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
        // No attempt of any kind may exist for the company, so the 2021 request was turned away
        // before anything was stored.
        Assert.False(host.Con(db => db.IntentosPortalSat.Any(i => i.EmpresaId == empresa.Id)));
    }
}
