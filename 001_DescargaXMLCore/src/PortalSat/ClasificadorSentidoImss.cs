using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

// Clasifica una constancia IMSS de opinión a partir del texto extraído del PDF.
public static class ClasificadorSentidoImss
{
    // Frases buscadas en el texto plano; gana la que aparece primero en el texto.
    private static readonly (string Frase, SentidoOpinion Sentido)[] Frases =
    [
        ("opinion positiva",    SentidoOpinion.Positiva),
        ("opinion negativa",    SentidoOpinion.Negativa),
        ("sin opinion",         SentidoOpinion.Otra),
    ];

    public static (SentidoOpinion Sentido, string Motivo) Clasificar(string textoPdf)
    {
        // Blank text gives Otra with an empty reason.
        if (string.IsNullOrWhiteSpace(textoPdf))
            return (SentidoOpinion.Otra, "");

        // Lectura estructurada primero: cuando el PDF trae la opinión reconocible, manda.
        var resultado = LectorCadenaOriginalImss.Leer(textoPdf);
        // Only these exact normalized values decide here; anything else, including null, falls to
        // the phrase search.
        var sentidoNorm = SinAcentos(resultado.Opinion ?? "").Trim().ToLowerInvariant();
        switch (sentidoNorm)
        {
            case "positiva":
                return (SentidoOpinion.Positiva, "opinión Positiva");
            case "negativa":
                return (SentidoOpinion.Negativa, "opinión Negativa");
            case "sin opinion":
                return (SentidoOpinion.Otra, "Sin opinión");
        }

        // Fallback: búsqueda de frases sobre el texto plano.
        var plano = Regex.Replace(textoPdf, @"\s+", " ");
        // Accent removal and lowercasing both keep one char per char, so an index into buscar is
        // also valid in plano.
        var buscar = SinAcentos(plano).ToLowerInvariant();

        var indice = -1;
        SentidoOpinion sentido = SentidoOpinion.Otra;
        var motivo = "";
        foreach (var (frase, s) in Frases)
        {
            var i = buscar.IndexOf(frase, StringComparison.Ordinal);
            if (i < 0) continue;
            // The earliest position wins, whatever the array order; no match leaves Otra and an
            // empty reason.
            if (indice < 0 || i < indice)
            {
                indice = i;
                sentido = s;
                motivo = plano.Substring(i, frase.Length); // recorte en el caso original
            }
        }
        return (sentido, motivo);
    }

    private static string SinAcentos(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            var d = c.ToString().Normalize(NormalizationForm.FormD);
            sb.Append(CharUnicodeInfo.GetUnicodeCategory(d[0]) == UnicodeCategory.NonSpacingMark ? c : d[0]);
        }
        return sb.ToString();
    }
}
