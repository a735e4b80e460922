/*
 * Tests the CFDI and report PDF generators by reading the produced bytes back with PdfPig. One
 * test checks the verification QR URL and the stamp's original chain built from a parsed sample
 * CFDI. It then searches the PDF's extracted words for key values and an image on the first page.
 * Two more render a declared-income report and check its total and page orientation.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using UglyToad.PdfPig;

namespace DescargaXML.Tests.Core;

public class PdfTests
{
    [Fact]
    public void ElPdfDelCfdiSeLeeConSusDatosYTraeElQrDeVerificacion()
    {
        const string uuid = "AB12CD34-0000-4000-8000-000000000015";
        var cfdi = CfdiCompletoParser.Parse(CfdiDePrueba.Xml(uuid));

        Assert.Equal("https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id=" + uuid +
            "&re=EMP010101AAA&rr=CLI010101AAA&tt=0000001160.000000&fe=YW50ZQ==", GeneradorPdfCfdi.UrlQr(cfdi));
        Assert.Equal("||1.1|" + uuid + "|2025-03-04T10:05:00|SAT970701NN3|c2VsbG9DRkRkZWxDb21wcm9iYW50ZQ==|00001000000500000002||",
            GeneradorPdfCfdi.CadenaOriginalTimbre(cfdi.Timbre));

        var pdf = GeneradorPdfCfdi.Generar(cfdi);

        using var documento = PdfDocument.Open(pdf);
        // Words from every page are joined with spaces, so the assertions are substring searches
        // that do not depend on layout or line breaks.
        var texto = string.Join(" ", documento.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        Assert.Contains(uuid, texto);
        Assert.Contains("EMP010101AAA", texto);
        Assert.Contains("CLI010101AAA", texto);
        Assert.Contains("Computadora", texto);
        Assert.Contains("1,160.00", texto);
        // The first page must carry at least one image, which is the rendered QR.
        Assert.NotEmpty(documento.GetPage(1).GetImages());
    }

    [Fact]
    public void IngresosDeclaradosNoSumaImportesConConteosEnSuTotal()
    {
        using var documento = PdfDocument.Open(IngresosDeclarados());
        var texto = string.Join(" ", documento.GetPage(1).GetWords().Select(w => w.Text));
        // March holds 20,000 in amount and 5 invoices, so a total of 20,005 would mean the invoice
        // count was added into the money total.
        Assert.Contains("$20,000.00", texto);
        Assert.DoesNotContain("$20,005.00", texto);
    }

    [Fact]
    public void UnaTablaQueDePieNoSeLeeSaleEnHojaHorizontal()
    {
        using var documento = PdfDocument.Open(IngresosDeclarados());
        // Landscape is asserted as the first page being wider than it is tall.
        Assert.True(documento.GetPage(1).Width > documento.GetPage(1).Height);
    }

    /// <summary>Ingresos declarados de un ejercicio sin declaraciones: marzo con 5 facturas por 20,000 en XML.</summary>
    private static byte[] IngresosDeclarados() => GeneradorPdfReporte.Generar(TablaIngresosDeclarados.Armar(new ResultadoIngresosDeclarados(
        1, "EMP010101AB1", "Empresa de prueba", 2025, Enumerable.Range(1, 12).Select(m => new MesIngresos(m, EstadoMesIngresos.SinDeclaracion,
            null, "", null, new Dictionary<string, decimal>(), new Dictionary<string, decimal>(), null, null,
            new XmlMes(m == 3 ? 20000m : 0m, m == 3 ? 5 : 0, 0, 0))).ToList(), [], [])));
}
