using System.Text.RegularExpressions;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Interpreta el texto de búsqueda de documento: un UUID completo, el principio de un UUID (los
/// primeros 8 caracteres y su guion, al menos) o la serie y folio.
/// </summary>
public static class BusquedaDocumento
{
    private static readonly Regex UuidCompleto = new(
        "^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", RegexOptions.CultureInvariant);

    private const string Patron = "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX";

    /// <summary>
    /// UUID values are upper-cased. A document keeps no dashes or spaces and is upper-cased, the
    /// same normalization the query applies to serie and folio. Blank text gives Ninguna.
    /// </summary>
    public static (TipoBusquedaDocumento Tipo, string Valor) Interpretar(string? texto)
    {
        var limpio = (texto ?? "").Trim().ToUpperInvariant();
        if (limpio.Length == 0)
            return (TipoBusquedaDocumento.Ninguna, "");
        if (UuidCompleto.IsMatch(limpio))
            return (TipoBusquedaDocumento.UuidExacto, limpio);
        if (EsPrefijoUuid(limpio))
            return (TipoBusquedaDocumento.PrefijoUuid, limpio);
        return (TipoBusquedaDocumento.Documento, limpio.Replace("-", "").Replace(" ", ""));
    }

    private static bool EsPrefijoUuid(string texto)
    {
        if (texto.Length < 9 || texto.Length > Patron.Length)
            return false;
        for (var i = 0; i < texto.Length; i++)
        {
            var ok = Patron[i] == '-' ? texto[i] == '-' : Uri.IsHexDigit(texto[i]);
            if (!ok)
                return false;
        }
        return true;
    }
}
