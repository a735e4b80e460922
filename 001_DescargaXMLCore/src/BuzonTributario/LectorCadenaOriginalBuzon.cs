using System.Globalization;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Un aviso del buzón del SAT: indica que existe un comunicado nuevo.
/// </summary>
/// <param name="Folio">Identificativo del comunicado a descargar.</param>
/// <param name="FechaHoraAviso">Fecha y hora en la que se expidió el aviso.</param>
public sealed record CadenaAvisoBuzon(string Folio, DateTime FechaHoraAviso);

/// <summary>
/// Un acuse de recibo del buzón del SAT: confirmación de notificación de un comunicado.
/// </summary>
/// <param name="Folio">Folio del comunicado al que hace referencia.</param>
/// <param name="Acto">Acto del comunicado.</param>
/// <param name="FechaFirma">Fecha en la que se firmó la cadena; puede no venir presente.</param>
/// <param name="FechaHoraNotificacion">Fecha y hora en que el buzón mostró el comunicado al receptor.</param>
/// <param name="FechaHoraSurteEfectos">Fecha y hora en que la notificación surtió efectos legales.</param>
public sealed record CadenaAcuseBuzon(
    string Folio,
    string Acto,
    DateOnly? FechaFirma,
    DateTime FechaHoraNotificacion,
    DateTime FechaHoraSurteEfectos);

/// <summary>
/// Lector de las cadenas originales embebidas en los acuses y avisos del buzón tributario.
/// </summary>
public static class LectorCadenaOriginalBuzon {
    /// <summary>Lee la cadena de un aviso; null si no se reconoce o está incompleta.</summary>
    public static CadenaAvisoBuzon? LeerAviso(string? texto) {
        if (string.IsNullOrWhiteSpace(texto)) {
            return null;
        }
        var cadena = ExtraerCadena(texto);
        if (cadena == null) {
            return null;
        }
        // Trimming removes the spaces that collapsed line breaks leave inside each field.
        var campos = cadena.Split('|').Select(c => c.Trim()).ToList();
        // |1.0|Folio version|Folio Aviso|Tipo aviso|01|N_Operacion|DD/MM/YYYY HH:MM|
        if (campos.Count < 7 || campos[3].ToUpperInvariant() != "AVISO") {
            return null;
        }
        var folio = campos[2];
        if (string.IsNullOrWhiteSpace(folio)) {
            return null;
        }
        // An exact format is required: two-digit day and month and a 24-hour clock. The result has
        // Kind Unspecified.
        if (!DateTime.TryParseExact(campos[6], "dd/MM/yyyy HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaHora)) {
            return null;
        }
        return new CadenaAvisoBuzon(folio, fechaHora);
    }

    /// <summary>Lee la cadena de un acuse de recibo; null si no se reconoce o está incompleta.</summary>
    public static CadenaAcuseBuzon? LeerAcuse(string? texto) {
        if (string.IsNullOrWhiteSpace(texto)) {
            return null;
        }
        var cadena = ExtraerCadena(texto);
        if (cadena == null) {
            return null;
        }
        var campos = cadena.Split('|').Select(c => c.Trim()).ToList();
        // Any string with at least 9 fields whose fourth field is not "AVISO" is read as an acuse,
        // and that field becomes Acto.
        if (campos.Count < 9 || campos[3].ToUpperInvariant() == "AVISO") {
            return null;
        }
        var folio = campos[0];
        if (string.IsNullOrWhiteSpace(folio)) {
            return null;
        }
        var acto = campos[3];

        DateOnly? fechaFirma = null;
        // A blank or unparseable signing date stays null and does not reject the acuse. The two
        // dates after it are required.
        if (!string.IsNullOrWhiteSpace(campos[6])
            && DateOnly.TryParseExact(campos[6], "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var firma)) {
            fechaFirma = firma;
        }

        if (!DateTime.TryParseExact(campos[7], "dd/MM/yyyy HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaNotificacion)) {
            return null;
        }
        if (!DateTime.TryParseExact(campos[8], "dd/MM/yyyy HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var surteEfectos)) {
            return null;
        }

        return new CadenaAcuseBuzon(folio, acto, fechaFirma, fechaNotificacion, surteEfectos);
    }

    /// <summary>Extrae el texto comprendido entre las dobles barras "||...||" de un texto libre.</summary>
    private static string? ExtraerCadena(string texto) {
        if (!texto.Contains("||", StringComparison.Ordinal)) {
            return null;
        }
        // Colapsa saltos de línea y espacios múltiples: el PDF puede partir la cadena en líneas.
        var normalizado = Regex.Replace(texto, @"\s+", " ");
        var indiceEtiqueta = BuscarEtiquetaCadenaOriginal(normalizado);
        // When the "Cadena Original:" label is present, the search for "||" starts after it, so
        // pipes earlier in the text are ignored.
        var inicio = indiceEtiqueta >= 0 ? indiceEtiqueta : 0;
        var apertura = normalizado.IndexOf("||", inicio, StringComparison.Ordinal);
        // The closing "||" is the last one anywhere in the text, not the first after the opening.
        // If only one "||" exists, both indices match and the text is rejected.
        var cierre = normalizado.LastIndexOf("||", StringComparison.Ordinal);
        if (apertura < 0 || cierre < 0 || apertura == cierre) {
            return null;
        }
        // The opening "||" is skipped by adding 2, and the length stops before the closing one.
        // For "x ||A|B||", opening = 2, closing = 7, so Substring(4, 3) gives "A|B".
        var cadena = normalizado.Substring(apertura + 2, cierre - apertura - 2);
        return string.IsNullOrWhiteSpace(cadena) ? null : cadena;
    }

    /// <summary>
    /// Índice tras la etiqueta "Cadena Original:" cuando existe; -1 en caso contrario.
    /// </summary>
    private static int BuscarEtiquetaCadenaOriginal(string texto) {
        var match = Regex.Match(texto, @"Cadena\s+Original:\s*", RegexOptions.IgnoreCase);
        return match.Success ? match.Index + match.Length : -1;
    }
}
