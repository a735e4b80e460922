/*
 * Exercises the SAT viewer page against a seeded company: filtering by company and year shows its
 * RFC, an empty-data message and the payroll tab, and posting the Consultar handler redirects and
 * stores a VisorSat portal attempt for that company.
 */
using System.Net;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class VisorSatTests(HostWeb host)
{
    [Fact]
    public async Task LaPaginaMuestraLaEmpresaYConsultarPideElVisor()
    {
        var empresa = SiembraPaginas.Empresa(host, "Visor de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/VisorSat?Filtrado=true&EmpresaId={empresa.Id}&Ejercicio=2025";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Empresa: " + empresa.Rfc, html);
        // The newly seeded company has no SAT data for 2025, so the empty-data message is
        // expected.
        Assert.Contains("Sin datos del SAT para este ejercicio.", html);
        Assert.Contains("Nómina", await SiembraPaginas.LeerAsync(cliente, pagina + "&Pestana=nomina"));

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["empresaId"] = empresa.Id.ToString(), ["Ejercicio"] = "2025", ["Pestana"] = "facturas" }, "/VisorSat?handler=Consultar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        // The redirect alone proves little, so the stored attempt row confirms that the handler
        // acted for this company.
        Assert.True(host.Con(db => db.IntentosPortalSat.Any(i => i.EmpresaId == empresa.Id && i.TipoDocumento == TipoDocumentoPortalSat.VisorSat)));
    }
}
