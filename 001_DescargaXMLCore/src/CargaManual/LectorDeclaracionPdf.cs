using System.Linq;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.CargaManual;

/// <summary>Acuse de una declaración provisional, definitiva, informativa o complementaria — y de la
/// «Declaración anual de impuestos federales». Su fecha es la de PRESENTACIÓN que trae el rótulo
/// «... presentación: DD/MM/AAAA HH:mm».
///
/// El ejercicio se toma del propio «Ejercicio: YYYY», no de la fecha de presentación.</summary>
public static class LectorDeclaracionPdf
{
    private const RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Unlike the other patterns in this file, this one is case-sensitive, so only an uppercase RFC
    /// is read.
    /// </summary>
    private static readonly Regex Rfc = new(@"RFC:\s*([A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3})", RegexOptions.CultureInvariant);
    private static readonly Regex Tipo = new(@"Tipo de declaraci[oó]n:\s*(\p{L}+)", Op);
    private static readonly Regex Periodo = new(@"Per[ií]odo de la declaraci[oó]n:\s*(\p{L}+)", Op);
    private static readonly Regex DelEjercicio = new(@"Per[ií]odo de la declaraci[oó]n:\s*Del\s+Ejercicio", Op);
    private static readonly Regex Ejercicio = new(@"Ejercicio:\s*(\d{4})", Op);
    private static readonly Regex Presentacion = new(@"presentaci[oó]n:\s*(\d{2}/\d{2}/\d{4})\s+(\d{1,2}:\d{2})", Op);
    private static readonly Regex Operacion = new(@"N[uú]mero (?:de )?operaci[oó]n:\s*(\d{6,30})", Op);
    /// <summary>«Línea de captura»: 5 grupos de 4 caracteres alfanuméricos separados por espacios, poco después
    /// del rótulo «Línea de».</summary>
    private static readonly Regex Linea = new(@"(?i:L[ií]nea de)\b.{0,60}?(?<![0-9A-Za-z])((?:[0-9A-Z]{4}\s+){4}[0-9A-Z]{4})(?![0-9A-Za-z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the first "$" within 80 characters after the label. Commas are stripped before
    /// parsing, so "$1,234.50" becomes 1234.50.
    /// </summary>
    private static readonly Regex Importe = new(@"Importe total.{0,80}?\$\s*([\d,]+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static DatosDocumento? Leer(string texto)
    {
        var norm = TextoPdf.Plano(texto, quitarAcentos: true);
        // Accounting receipts are rejected here whatever the reader order in DetectorDocumento.
        if (norm.Contains("contabilidad electronica")) return null;

        // La declaración informativa de operaciones con terceros (DIOT) se clasifica aparte.
        var esPago = norm.Contains("operaciones con terceros (diot)");

        // Anual: periodo «Del Ejercicio», o rótulo de declaración anual en un documento que no es provisional o
        // definitiva ni registro de pagos.
        var esAnual = !esPago && (DelEjercicio.IsMatch(texto)
            || (!norm.Contains("provisional o definitiva de impuestos federales")
                && !norm.Contains("informacion registrada de pagos")
                && (norm.Contains("declaracion anual") || norm.Contains("anual de impuestos federales"))));
        // Null unless the text is a DIOT, an annual return, a provisional or definitive return, or
        // registered payment information.
        if (!esPago && !esAnual
            && !norm.Contains("provisional o definitiva de impuestos federales")
            && !norm.Contains("informacion registrada de pagos")) return null;

        var datos = new DatosDocumento
        {
            Tipo = esPago ? TipoDocumentoCargado.Diot
                 : esAnual ? TipoDocumentoCargado.DeclaracionAnual
                 : TipoDocumentoCargado.DeclaracionMensual,
            DocumentoDeclaracion = norm.Contains("informacion registrada de pagos") ? TipoDocumentoDeclaracion.Pago
                : norm.Contains("acuse de recibo") ? TipoDocumentoDeclaracion.Acuse
                : TipoDocumentoDeclaracion.Declaracion,
        };

        var rfc = Rfc.Match(texto);
        if (rfc.Success) datos.Rfc = rfc.Groups[1].Value;

        var tipo = Tipo.Match(texto);
        if (tipo.Success) datos.TipoDeclaracion = tipo.Groups[1].Value;

        if (esAnual)
        {
            // En las anuales el periodo es 0 («Período de la declaración: Del Ejercicio»).
            datos.Periodo = 0;
        }
        else
        {
            var periodo = Periodo.Match(texto);
            if (periodo.Success) datos.Periodo = TextoPdf.Mes(periodo.Groups[1].Value);
        }

        var ejercicio = Ejercicio.Match(texto);
        // Ejercicio is read from its own label even for annual returns. If the label is absent, it
        // stays unset.
        if (ejercicio.Success) datos.Ejercicio = int.Parse(ejercicio.Groups[1].Value);

        var operacion = Operacion.Match(texto);
        if (operacion.Success) datos.NumeroOperacion = operacion.Groups[1].Value;

        var pres = Presentacion.Match(texto);
        // "H" accepts one or two digits, so "09/04/2026 8:05" and "09/04/2026 08:05" both parse.
        if (pres.Success && DateTime.TryParseExact(pres.Groups[1].Value + " " + pres.Groups[2].Value,
                "dd/MM/yyyy H:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            datos.Fecha = dt;
        }

        var linea = Linea.Match(texto);
        // The five groups are joined without spaces, giving a 20-character capture line.
        if (linea.Success) datos.LineaCaptura = Regex.Replace(linea.Groups[1].Value, @"\s", "");

        var importe = Importe.Match(texto);
        if (importe.Success && decimal.TryParse(importe.Groups[1].Value.Replace(",", ""),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var total))
        {
            datos.ImporteACargo = total;
        }

        return datos;
    }
}
