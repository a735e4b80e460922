using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.CargaManual;

/// <summary>Opinión del cumplimiento de obligaciones fiscales. Dos variantes: la de la cadena original
/// (<c>||RFC|Folio|dd-mm-aaaa|S|…</c>) y la del pie impreso (<c>RFC Folio</c> seguido de sus valores). Su fecha
/// va en palabras: «emisión 9 de marzo de 2026 a las 08:21».</summary>
public static class LectorOpinionSatPdf
{
    private const string RfcPatron = @"[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}";

    private static readonly Regex Cadena = new(
        @"\|\|([A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3})\|([A-Z0-9]+)\|(\d{2})-(\d{2})-(\d{4})\|([A-Z])\|",
        RegexOptions.CultureInvariant);

    private static readonly Regex Emision = new(
        @"emisi[oó]n\s+(\d{1,2})\s+de\s+(\p{L}+)\s+de\s+(\d{4})\s+a\s+las\s+(\d{1,2}):(\d{2})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // POSITIVO / NEGATIVO / "SIN OBLIGACIONES" / "NO INSCRITO" / "INSCRITO SIN OBLIGACIONES".
    private static readonly Regex Valor = new(
        @"\b(POSITIVO|NEGATIVO|SIN OBLIGACIONES|NO INSCRITO|INSCRITO SIN OBLIGACIONES)\b",
        RegexOptions.CultureInvariant);

    // Pie impreso: los rótulos «RFC» y «Folio» seguidos de sus valores, separados por espacios o saltos.
    private static readonly Regex RfcFolio = new(
        @"RFC\s+Folio\s+([A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3})\s+([A-Z0-9]+)", RegexOptions.CultureInvariant);

    public static DatosDocumento? Leer(string texto)
    {
        var norm = TextoPdf.Plano(texto, quitarAcentos: true);
        // IMSS opinions also carry the compliance-opinion wording, so they are excluded here
        // independently of reader order.
        if (!norm.Contains("opinion del cumplimiento de obligaciones fiscales") || norm.Contains("seguridad social"))
            return null;

        var datos = new DatosDocumento { Tipo = TipoDocumentoCargado.OpinionSat };

        // This is case-sensitive and takes the first printed result word in the text.
        var valor = Valor.Match(texto);
        if (valor.Success) datos.ValorSentido = valor.Value;

        var cadena = Cadena.Match(texto);
        if (cadena.Success)
        {
            datos.Rfc = cadena.Groups[1].Value;
            datos.Folio = cadena.Groups[2].Value;
            // Any letter other than P or N maps to Otra.
            datos.Sentido = cadena.Groups[6].Value switch
            {
                "P" => SentidoOpinion.Positiva,
                "N" => SentidoOpinion.Negativa,
                _ => SentidoOpinion.Otra,
            };
            // The printed word is preferred, and the single letter from the string is stored only
            // when no word was found.
            datos.ValorSentido ??= cadena.Groups[6].Value;
        }
        else
        {
            var rfcFolio = RfcFolio.Match(texto);
            if (rfcFolio.Success)
            {
                datos.Rfc = rfcFolio.Groups[1].Value;
                datos.Folio = rfcFolio.Groups[2].Value;
            }
            if (valor.Success)
                datos.Sentido = valor.Value switch
                {
                    "POSITIVO" => SentidoOpinion.Positiva,
                    "NEGATIVO" => SentidoOpinion.Negativa,
                    _ => SentidoOpinion.Otra,
                };
        }

        var emision = Emision.Match(texto);
        if (emision.Success)
        {
            // FechaEnLetras devuelve null cuando la fecha no es válida.
            var fecha = TextoPdf.FechaEnLetras(int.Parse(emision.Groups[1].Value), emision.Groups[2].Value,
                int.Parse(emision.Groups[3].Value));
            if (fecha != null)
                datos.Fecha = fecha.Value.AddHours(int.Parse(emision.Groups[4].Value))
                    .AddMinutes(int.Parse(emision.Groups[5].Value));
        }

        // Sin fecha de emisión: la de la cadena original, al mediodía.
        if (datos.Fecha == null)
        {
            // Each part is validated before construction so that an impossible date in the string
            // is skipped instead of throwing. "09-03-2026" gives 9 March 2026 at 12:00.
            if (cadena.Success && int.TryParse(cadena.Groups[3].Value, out var d) && int.TryParse(cadena.Groups[4].Value, out var mes)
                && int.TryParse(cadena.Groups[5].Value, out var anio) && mes is >= 1 and <= 12 && anio is >= 2000 and <= 2100 && d >= 1
                && d <= DateTime.DaysInMonth(anio, mes))
                datos.Fecha = new DateTime(anio, mes, d, 12, 0, 0);
        }

        return datos;
    }
}
