using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Pdf;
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
        var texto = string.Join(" ", documento.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        Assert.Contains(uuid, texto);
        Assert.Contains("EMP010101AAA", texto);
        Assert.Contains("CLI010101AAA", texto);
        Assert.Contains("Computadora", texto);
        Assert.Contains("1,160.00", texto);
        Assert.NotEmpty(documento.GetPage(1).GetImages());
    }
}
