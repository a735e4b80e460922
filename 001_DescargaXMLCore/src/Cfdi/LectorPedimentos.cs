using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>Una línea con la clave del registro fiscal sobre el pago de un pedimento.</summary>
/// <param name="NumConcepto">Número ordinal del concepto dentro del CFDI, empezando en 1.</param>
/// <param name="Pedimento">El pedimento, máximo 30 caracteres.</param>
/// <param name="Clase">IVA PREV o IVA.</param>
/// <param name="Importe">El importe del concepto, si se pudo leer.</param>
public sealed record ConceptoPedimentoLeido(int NumConcepto, string Pedimento, ClaseConceptoPedimento Clase,
                                            decimal? Importe);

/// <summary>Detecta, en un CFDI, cada línea con la clave del registro fiscal sobre el pago de un pedimento.</summary>
public static class LectorPedimentos
{
    public const string RfcSat = "SAT970701NN3";

    public static readonly XNamespace RegistroFiscal = "http://www.sat.gob.mx/registrofiscal";

    /// <summary><c>IVA PREV</c> antes que <c>IVA</c>, para que la alternativa más larga gane.</summary>
    private static readonly Regex Descripcion = new(
        @"^Pago de (IVA PREV|IVA) del pedimento\s+(\S.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <returns>Los conceptos con la clave, en orden de documento; vacío si el CFDI no aplica.</returns>
    public static IReadOnlyList<ConceptoPedimentoLeido> Leer(XElement raiz, string? rfcEmisor, string? tipoComprobante)
    {
        try
        {
            // Only tipoComprobante "I" qualifies. The issuer RFC is trimmed and compared ignoring
            // case.
            if (tipoComprobante != "I" || !string.Equals(rfcEmisor?.Trim(), RfcSat, StringComparison.OrdinalIgnoreCase))
            {
                return [];
            }

            // Complemento is matched by local name in any namespace. The registro fiscal element
            // must sit directly inside a Complemento that is a direct child of the root.
            if (!raiz.Elements().Where(e => e.Name.LocalName == "Complemento")
                    .Elements(RegistroFiscal + "CFDIRegistroFiscal").Any())
            {
                return [];
            }

            var ns = raiz.Name.Namespace;
            var conceptos = raiz.Element(ns + "Conceptos")?.Elements(ns + "Concepto").ToList()
                            ?? [];
            var lista = new List<ConceptoPedimentoLeido>();
            // The index counts every concepto, not only matches. A match on the third line gets
            // NumConcepto 3.
            for (var i = 0; i < conceptos.Count; i++)
            {
                // Whitespace runs collapse to one space, so tabs or double spaces still match the
                // single spaces in the pattern.
                var descripcion = Regex.Replace(((string?)conceptos[i].Attribute("Descripcion") ?? "").Trim(), @"\s+", " ");
                var match = Descripcion.Match(descripcion);
                if (!match.Success)
                {
                    continue;
                }

                var clase = match.Groups[1].Value.Equals("IVA PREV", StringComparison.OrdinalIgnoreCase)
                    ? ClaseConceptoPedimento.IvaPrev
                    : ClaseConceptoPedimento.Iva;
                var pedimento = match.Groups[2].Value.Trim();
                // Pedimento is truncated to 30 characters.
                if (pedimento.Length > 30)
                {
                    pedimento = pedimento[..30];
                }

                // An unreadable or missing Importe becomes null instead of dropping the line.
                decimal? importe = decimal.TryParse(((string?)conceptos[i].Attribute("Importe"))?.Trim(),
                                                    NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)
                    ? valor
                    : null;

                lista.Add(new ConceptoPedimentoLeido(i + 1, pedimento, clase, importe));
            }

            return lista;
        }
        catch
        {
            // Un CFDI mal armado no tumba la descarga; simplemente no aporta conceptos.
            return [];
        }
    }
}
