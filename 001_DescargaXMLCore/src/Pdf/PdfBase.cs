/*
 * Holds shared PDF plumbing. The static constructor installs the font resolver and the image
 * source once, before any member runs. NuevoDocumento starts a titled document and Renderizar
 * turns a finished document into PDF bytes. Dinero formats money and Trocear splits long text.
 */
namespace DescargaXML.Core.Pdf;

using System.Globalization;
using DescargaXML.Core.Pdf.Fuentes;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

internal static class PdfBase
{
    static PdfBase()
    {
        // Both settings are process-wide and can be set only before the first render.
        GlobalFontSettings.FontResolver = new ResolvedorFuentes();
        ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
    }

    public static Document NuevoDocumento(string titulo)
    {
        var d = new Document();
        d.Info.Title = titulo;
        return d;
    }

    public static byte[] Renderizar(Document documento)
    {
        // The true argument asks the renderer for Unicode text.
        var renderer = new PdfDocumentRenderer(true) { Document = documento };
        renderer.RenderDocument();
        using var salida = new MemoryStream();
        renderer.PdfDocument.Save(salida, false);
        return salida.ToArray();
    }

    /// <summary>
    /// Invariant culture keeps the separators fixed: 1234.5 gives "$1,234.50".
    /// </summary>
    public static string Dinero(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);

    public static IEnumerable<string> Trocear(string texto, int largo)
    {
        // The last piece holds the remainder, and empty text yields no pieces.
        for (var i = 0; i < texto.Length; i += largo)
            yield return texto.Substring(i, Math.Min(largo, texto.Length - i));
    }
}
