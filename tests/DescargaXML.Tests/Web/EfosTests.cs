/*
 * Opens the EFOS page filtered to a fresh company, which shows the company's RFC and no listed
 * suppliers. It then posts Actualizar and checks that job configuration row 1 received a request
 * time.
 */
using System.Net;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class EfosTests(HostWeb host)
{
    [Fact]
    public async Task LaPaginaMuestraLaEmpresaYActualizarPideLaLista()
    {
        var empresa = SiembraPaginas.Empresa(host, "Efos de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Efos?Filtrado=true&EmpresaId={empresa.Id}";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Empresa: " + empresa.Rfc, html);
        Assert.Contains("Ningún proveedor de esta empresa está en la lista.", html);

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["Filtrado"] = "true", ["EmpresaId"] = empresa.Id.ToString() }, "/Efos?handler=Actualizar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        // Single fails if configuration row 1 is missing, and NotNull only checks that some
        // request time was set.
        Assert.NotNull(host.Con(db => db.ConfiguracionesJob.Single(c => c.Id == 1).EfosSolicitadaUtc));
    }
}
