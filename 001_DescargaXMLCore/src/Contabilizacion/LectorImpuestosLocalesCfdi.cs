namespace DescargaXML.Core.Contabilizacion;

using System.Globalization;
using System.Xml.Linq;

/// <summary>
/// Lee, del XML del CFDI, los impuestos locales TRASLADADOS: el complemento de impuestos
/// locales del SAT (implocal), cuya tasa varía por estado.
/// </summary>
/// <remarks>
/// Los locales <i>retenidos</i> no se leen aquí.
/// </remarks>
public static class LectorImpuestosLocalesCfdi
{
    private static readonly XNamespace Implocal = "http://www.sat.gob.mx/implocal";

    /// <exception cref="FormatException">El XML está vacío o trae un TrasladosLocales sin
    /// ImpLocTrasladado o sin Importe: la póliza no va con un número a medias.</exception>
    public static IReadOnlyList<ImpuestoLocalTrasladado> Leer(byte[] xml)
    {
        ArgumentNullException.ThrowIfNull(xml);

        using var entrada = new MemoryStream(xml);
        var complemento = XDocument.Load(entrada).Root;

        if (complemento is null)
        {
            throw new FormatException("El XML está vacío.");
        }

        var locales = new List<ImpuestoLocalTrasladado>();

        // Descendants searches the whole document. Elements outside the implocal namespace are
        // ignored, and none found returns an empty list.
        foreach (var traslado in complemento.Descendants(Implocal + "TrasladosLocales"))
        {
            var nombre = (string?)traslado.Attribute("ImpLocTrasladado") is { } atributo
                ? atributo.Trim()
                : string.Empty;
            var importe = (string?)traslado.Attribute("Importe");

            // A blank or whitespace-only name counts as missing.
            if (nombre.Length is 0 || importe is null)
            {
                throw new FormatException("TrasladosLocales sin ImpLocTrasladado o sin Importe.");
            }

            // Number style with invariant culture reads "1,234.50" as 1234.50. Malformed text
            // throws FormatException, and values too large throw OverflowException.
            locales.Add(new ImpuestoLocalTrasladado(
                nombre,
                decimal.Parse(importe, NumberStyles.Number, CultureInfo.InvariantCulture)));
        }

        return locales;
    }
}
