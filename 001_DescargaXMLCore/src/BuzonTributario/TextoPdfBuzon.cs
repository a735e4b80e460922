using UglyToad.PdfPig;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Extracción del texto de un PDF del buzón. Envuelto aislado:
/// si el PDF no se puede leer, devuelve cadena vacía.
/// </summary>
public static class TextoPdfBuzon
{
    public static string Extraer(byte[] pdf)
    {
        // Any failure opening or reading yields an empty string, so callers cannot tell an
        // unreadable PDF from one without text.
        try
        {
            using var d = PdfDocument.Open(pdf);
            var paginas = new List<string>();
            foreach (var p in d.GetPages()) paginas.Add(p.Text);
            return string.Join("\n", paginas);
        }
        catch { return ""; }
    }
}
