using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>Sentido de un CFDI descargado respecto de la empresa: Emitida si ella es el emisor, Recibida si es el receptor, vacío en otro caso.</summary>
public static class SentidoCfdi
{
    public const string Emitida = "Emitida";
    public const string Recibida = "Recibida";

    public static string Sentido(this CfdiDescargado c)
    {
        var rfc = c.Empresa?.Rfc ?? "";
        // Without a company RFC nothing can match, so the direction stays empty.
        if (rfc.Length == 0)
            return "";
        // The issuer is checked first, so a CFDI issued to the company itself counts as Emitida.
        if (string.Equals(c.RfcEmisor, rfc, StringComparison.OrdinalIgnoreCase))
            return Emitida;
        if (string.Equals(c.RfcReceptor, rfc, StringComparison.OrdinalIgnoreCase))
            return Recibida;
        return "";
    }
}
