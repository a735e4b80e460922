/*
 * Reads the payments complement from an already parsed CFDI root into a PagosCfdi. It uses the
 * first Pagos node in the 2.0 namespace, falling back to the 1.0 namespace, then builds the
 * labelled totals, each Pago and each related document. Impuestos serves both the payment-level
 * and the document-level tax nodes, which differ only in a name suffix. Every value is read from
 * attributes through Opt and Dec with the invariant culture, so malformed numbers or dates throw
 * out of Leer.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Lee el complemento de pagos (versiones 1.0 y 2.0) desde el XML del comprobante ya abierto como XML.
/// </summary>
internal static class LectorPagosCfdi
{
    /// <summary>
    /// The 2.0 namespace is tried before the 1.0 one.
    /// </summary>
    private static readonly XNamespace Pagos20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";

    /// <summary>Orden y etiqueta fija de los totales de IVA y retenciones.</summary>
    private static readonly (string Campo, string Etiqueta)[] EtiquetasTotales =
    [
        ("TotalTrasladosBaseIVA16", "IVA 16% base"),
        ("TotalTrasladosImpuestoIVA16", "IVA 16%"),
        ("TotalTrasladosBaseIVA8", "IVA 8% base"),
        ("TotalTrasladosImpuestoIVA8", "IVA 8%"),
        ("TotalTrasladosBaseIVA0", "IVA 0% base"),
        ("TotalTrasladosImpuestoIVA0", "IVA 0%"),
        ("TotalTrasladosBaseIVAExento", "IVA exento base"),
        ("TotalRetencionesIVA", "IVA retenido"),
        ("TotalRetencionesISR", "ISR retenido"),
        ("TotalRetencionesIEPS", "IEPS retenido"),
    ];

    public static PagosCfdi? Leer(XElement raiz)
    {
        // Descendants searches the whole tree, so the complement is found wherever it sits; when a
        // 2.0 node exists, any 1.0 node is ignored.
        var pagos = raiz.Descendants(Pagos20 + "Pagos").FirstOrDefault()
                    ?? raiz.Descendants(Pagos10 + "Pagos").FirstOrDefault();
        if (pagos is null)
        {
            return null;
        }

        // Children are looked up in the namespace of the found node, so the same code reads either
        // version.
        var ns = pagos.Name.Namespace;
        var totales = pagos.Element(ns + "Totales");
        // Only totals whose attribute is present are kept, in EtiquetasTotales order; a Totales
        // carrying only TotalTrasladosImpuestoIVA16 yields a single entry labelled "IVA 16%".
        var totalesPago = totales is null
            ? new List<TotalPagoCfdi>()
            : EtiquetasTotales.Where(e => Dec(totales, e.Campo) is not null)
                .Select(e => new TotalPagoCfdi(e.Etiqueta, Dec(totales, e.Campo)!.Value))
                .ToList();

        // A missing FechaPago becomes 0001-01-01 and a missing Monto becomes 0.
        var lista = pagos.Elements(ns + "Pago").Select(p => new PagoCfdi(
            FechaPago: DateTime.Parse(Opt(p, "FechaPago") ?? "0001-01-01", CultureInfo.InvariantCulture),
            FormaDePago: Opt(p, "FormaDePagoP"),
            Moneda: Opt(p, "MonedaP"),
            TipoCambio: Dec(p, "TipoCambioP"),
            Monto: Dec(p, "Monto") ?? 0m,
            NumOperacion: Opt(p, "NumOperacion"),
            RfcEmisorCtaOrd: Opt(p, "RfcEmisorCtaOrd"),
            NomBancoOrdExt: Opt(p, "NomBancoOrdExt"),
            CtaOrdenante: Opt(p, "CtaOrdenante"),
            RfcEmisorCtaBen: Opt(p, "RfcEmisorCtaBen"),
            CtaBeneficiario: Opt(p, "CtaBeneficiario"),
            Impuestos: Impuestos(p.Element(ns + "ImpuestosP"), ns, "P"),
            Documentos: p.Elements(ns + "DoctoRelacionado").Select(d =>
            {
                // NumParcialidad is parsed only when present, and a non-numeric value throws;
                // IdDocumento is upper-cased, and Equivalencia prefers EquivalenciaDR, falling
                // back to TipoCambioDR.
                var parcialidad = Opt(d, "NumParcialidad");
                return new DocumentoPagadoCfdi(
                    IdDocumento: (Opt(d, "IdDocumento") ?? "").ToUpperInvariant(),
                    Serie: Opt(d, "Serie"),
                    Folio: Opt(d, "Folio"),
                    Moneda: Opt(d, "MonedaDR"),
                    Equivalencia: Dec(d, "EquivalenciaDR") ?? Dec(d, "TipoCambioDR"),
                    MetodoPago: Opt(d, "MetodoDePagoDR"),
                    NumParcialidad: parcialidad is null ? null : int.Parse(parcialidad, CultureInfo.InvariantCulture),
                    SaldoAnterior: Dec(d, "ImpSaldoAnt"),
                    ImportePagado: Dec(d, "ImpPagado"),
                    SaldoInsoluto: Dec(d, "ImpSaldoInsoluto"),
                    ObjetoImp: Opt(d, "ObjetoImpDR"),
                    Impuestos: Impuestos(d.Element(ns + "ImpuestosDR"), ns, "DR"));
            }).ToList())).ToList();

        // Version is empty when absent; MontoTotalPagos is null without a Totales node or its
        // attribute.
        return new PagosCfdi(
            Version: Opt(pagos, "Version") ?? "",
            MontoTotalPagos: totales is null ? null : Dec(totales, "MontoTotalPagos"),
            Totales: totalesPago,
            Pagos: lista);
    }

    /// <summary>
    /// The suffix is appended to container, item and attribute names, so "P" reads
    /// TrasladosP/TrasladoP/ImpuestoP and "DR" reads TrasladosDR/TrasladoDR/ImpuestoDR; a null node
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<ImpuestoConceptoCfdi> Impuestos(XElement? nodo, XNamespace ns, string sufijo)
    {
        if (nodo is null)
        {
            return [];
        }

        var lista = new List<ImpuestoConceptoCfdi>();

        // Transfers are added before withholdings, each in document order; a missing container
        // adds nothing.
        foreach (var t in nodo.Element(ns + "Traslados" + sufijo)?.Elements(ns + "Traslado" + sufijo)
                     ?? Enumerable.Empty<XElement>())
        {
            lista.Add(new ImpuestoConceptoCfdi(
                "Traslado",
                Opt(t, "Impuesto" + sufijo) ?? "",
                Opt(t, "TipoFactor" + sufijo),
                Dec(t, "TasaOCuota" + sufijo),
                Dec(t, "Base" + sufijo),
                Dec(t, "Importe" + sufijo)));
        }

        // Withholdings follow the same pattern; a missing tax code becomes an empty string.
        foreach (var t in nodo.Element(ns + "Retenciones" + sufijo)?.Elements(ns + "Retencion" + sufijo)
                     ?? Enumerable.Empty<XElement>())
        {
            lista.Add(new ImpuestoConceptoCfdi(
                "Retención",
                Opt(t, "Impuesto" + sufijo) ?? "",
                Opt(t, "TipoFactor" + sufijo),
                Dec(t, "TasaOCuota" + sufijo),
                Dec(t, "Base" + sufijo),
                Dec(t, "Importe" + sufijo)));
        }

        return lista;
    }

    /// <summary>
    /// Returns the raw attribute text, or null when the attribute is absent.
    /// </summary>
    private static string? Opt(XElement e, string nombre) => e.Attribute(nombre)?.Value;

    /// <summary>
    /// An absent attribute gives null, while a present value that is not a valid number throws;
    /// "1234.50" parses to 1234.50 whatever the machine culture.
    /// </summary>
    private static decimal? Dec(XElement e, string nombre)
    {
        var valor = Opt(e, nombre);
        return valor is null ? null : decimal.Parse(valor, CultureInfo.InvariantCulture);
    }
}
