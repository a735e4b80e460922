/*
 * Covers the accounting export: downloading a text file by an unknown token must give nothing, and
 * the CONTPAQi policy writer must lay out one particular flag as a single column.
 */
using System.Net;
using DescargaXML.Core.Contabilizacion;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ContabilizacionTests(HostWeb host)
{
    [Fact]
    public async Task UnTokenDesconocidoNoEntregaNada()
    {
        using var cliente = await host.ClienteConSesionAsync();
        // A fresh Guid in N format has never been handed out as a download id.
        var respuesta = await cliente.GetAsync("/Contabilizacion/DescargarTxt?id=" + Guid.NewGuid().ToString("N"));
        Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
        // Even the 404 carries no-store, so nothing about the request is cached.
        Assert.Equal("no-store", respuesta.Headers.CacheControl?.ToString());
    }

    [Fact]
    public void LaBanderaComputableDelRenglonIOcupaUnaColumna()
    {
        var impuesto = new ImpuestoArmado("1", 2025, 3, "1180-001", true, "A", "10", "Compra", "uuid", 1, true, 2, 3, 4, 5, "",
            0.16m, 100m, 16m, 116m, false, 0m, 0m, 0m, Guid.NewGuid(), null, "", "", "", 0m, 0);
        var poliza = new PolizaArmada(new DateTime(2025, 3, 1), 1, "Compra", Guid.NewGuid(), FormaPoliza.Provision, null,
            [], [], [impuesto], [], null, [], null, []);

        // The last line written for the single policy must show the values 1, true, 2, 3, 4, 5
        // from ImpuestoArmado as " 1 1 2 3 4 5 ", with true taking one column as 1.
        Assert.Contains(" 1 1 2 3 4 5 ", EscritorTxtPolizasContpaqi.Lineas([poliza])[^1]);
    }
}
