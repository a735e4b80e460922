using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DescargaXML.Tests.Core;

/// <summary>Un PDF de una hoja con textos en Helvetica de 8 puntos; la Y se mide desde arriba, como la leen los lectores.</summary>
public static class PdfDePrueba
{
    public static byte[] Hoja(IEnumerable<(double X, double Y, string Texto)> textos)
    {
        var pdf = new PdfDocumentBuilder();
        var fuente = pdf.AddStandard14Font(Standard14Font.Helvetica);
        var hoja = pdf.AddPage(800, 600);
        foreach (var (x, y, texto) in textos)
            hoja.AddText(texto, 8, new PdfPoint(x, 600 - y), fuente);
        return pdf.Build();
    }

    /// <summary>Un renglón por texto, uno debajo del otro.</summary>
    public static byte[] Renglones(params string[] renglones) => Hoja(renglones.Select((t, i) => (40d, 40d + 15 * i, t)));
}
