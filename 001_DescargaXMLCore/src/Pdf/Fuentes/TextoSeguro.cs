namespace DescargaXML.Core.Pdf.Fuentes;

using System.Linq;
using System.Text;
using MigraDocCore.DocumentObjectModel;

internal static class TextoSeguro
{
    // Fuente para los tramos que Selawik no cubre.
    public const string FuenteRespaldo = "Segoe UI";

    /// <summary>
    /// Splitting is on single spaces, so consecutive spaces yield empty words and stay as extra
    /// spaces. The pieces of a long word are joined by line breaks.
    /// </summary>
    public static void Agregar(Paragraph p, string texto, int maxPalabra, string? fuenteFija = null)
    {
        var palabras = texto.Split(' ');
        for (var i = 0; i < palabras.Length; i++)
        {
            if (i > 0)
                p.AddText(" ");
            var partes = PdfBase.Trocear(palabras[i], maxPalabra).ToList();
            for (var j = 0; j < partes.Count; j++)
            {
                if (j > 0)
                    p.AddLineBreak();
                Tramos(p, partes[j], fuenteFija);
            }
        }
    }

    // Un carácter ausente de la fuente hace que PDFsharp cuente 0 de ancho y no lo dibuje: se
    // reparte el texto en tramos que sí caben en Selawik y se deja aparte, con la fuente de
    // respaldo, el que no.
    private static void Tramos(Paragraph p, string s, string? fuenteFija)
    {
        var tramo = new StringBuilder();
        bool? soportado = null;
        // Characters are checked per UTF-16 unit. Surrogates fall outside every range, so both
        // halves of a pair land in the same fallback span.
        foreach (var c in s)
        {
            // With a fixed font every character counts as supported, so the whole piece becomes a
            // single span.
            var esSoportado = fuenteFija is not null || CoberturaSelawik.Tiene(c);
            if (soportado is { } anterior && anterior != esSoportado)
            {
                Emitir(p, tramo.ToString(), anterior, fuenteFija);
                tramo.Clear();
            }
            soportado = esSoportado;
            tramo.Append(c);
        }
        // When tramo is non-empty, soportado was set by the loop.
        if (tramo.Length > 0)
            Emitir(p, tramo.ToString(), soportado!.Value, fuenteFija);
    }

    private static void Emitir(Paragraph p, string texto, bool soportado, string? fuenteFija)
    {
        var ft = p.AddFormattedText(texto);
        if (fuenteFija is not null)
            ft.Font.Name = fuenteFija;
        else if (!soportado)
            ft.Font.Name = FuenteRespaldo;
    }
}
