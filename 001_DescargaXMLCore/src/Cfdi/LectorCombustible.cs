/*
 * Reads the fuel account-statement complement of a CFDI and merges the taxes carried by each fuel
 * load into an existing tax list. Leer returns an EstadoCuentaCombustible, or null when there is
 * no complement or any step throws. SumarImpuestos takes that result and groups the transfers by
 * tax and rate. Each group is added into a matching comprobante-level "Tasa" transfer, or appended
 * as a new one. MXN amounts are filled in when the currency can be converted.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Lee el complemento "Estado de cuenta de combustible" de una factura: los importes son el
/// monto de la carga y los impuestos (IVA e IEPS) van en cada consumo, no en el Concepto/Impuestos.
/// </summary>
public static class LectorCombustible
{
    public static readonly XNamespace Ecc12 = "http://www.sat.gob.mx/EstadoDeCuentaCombustible12";
    public static readonly XNamespace Ecc11 = "http://www.sat.gob.mx/EstadoDeCuentaCombustible";

    /// <summary>Devuelve el estado de cuenta del XML, o null si no hay complemento de combustible.</summary>
    public static EstadoCuentaCombustible? Leer(XElement raiz)
    {
        try
        {
            // Complemento is matched by local name, so any namespace prefix works; ToList is
            // needed because the list is searched twice.
            var complementos = raiz.Elements().Where(e => e.Name.LocalName == "Complemento").ToList();
            // The 1.2 namespace is tried across all Complemento nodes first; 1.1 is used only when
            // no 1.2 node exists.
            var ecc = complementos.Elements().FirstOrDefault(e => e.Name == Ecc12 + "EstadoDeCuentaCombustible")
                   ?? complementos.Elements().FirstOrDefault(e => e.Name == Ecc11 + "EstadoDeCuentaCombustible");
            if (ecc == null) return null;

            // Children are looked up in the complement's own namespace, so the same parsing serves
            // both versions.
            XNamespace ns = ecc.Name.Namespace;
            var consumos = new List<ConsumoCombustible>();
            foreach (var c in ecc.Descendants(ns + "ConceptoEstadoDeCuentaCombustible"))
            {
                var importe = Numero(c, "Importe");
                var rfc = Texto(c, "Rfc");
                // A consumption whose Importe or Rfc is missing or unparsable is skipped instead
                // of failing the whole read.
                if (importe == null || rfc == null) continue;

                var traslados = new List<TrasladoCombustible>();
                foreach (var t in c.Descendants(ns + "Traslado"))
                {
                    var impuesto = Impuesto(Texto(t, "Impuesto"));
                    var imp = Numero(t, "Importe");
                    // Transfers with an unknown tax or unparsed amount are dropped; a missing
                    // TasaOCuota stays null and forms its own group later.
                    if (impuesto != null && imp != null)
                        traslados.Add(new TrasladoCombustible(impuesto, Numero(t, "TasaOCuota"), imp.Value));
                }

                // A missing Cantidad or ValorUnitario becomes 0, and an unparsable Fecha becomes
                // null.
                consumos.Add(new ConsumoCombustible(
                    Texto(c, "Identificador"), rfc, Texto(c, "ClaveEstacion"),
                    Texto(c, "TipoCombustible"), Texto(c, "NombreCombustible"), Texto(c, "FolioOperacion"),
                    DateTime.TryParse(Texto(c, "Fecha"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha : null,
                    Numero(c, "Cantidad") ?? 0, Numero(c, "ValorUnitario") ?? 0, importe.Value, traslados));
            }

            // The Version attribute wins; without it the version is inferred from the namespace.
            return new EstadoCuentaCombustible(Texto(ecc, "Version") ?? (ns == Ecc12 ? "1.2" : "1.1"),
                Texto(ecc, "NumeroDeCuenta"), Numero(ecc, "SubTotal"), Numero(ecc, "Total"), consumos);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Suma a los impuestos leídos (normalmente ninguno o Retenciones) los que traen las cargas de
    /// combustible, agrupados por impuesto y tasa. Hacen falta para cuadrar Subtotal + Impuestos = Total.
    /// </summary>
    public static IReadOnlyList<ImpuestoLeido> SumarImpuestos(IReadOnlyList<ImpuestoLeido> impuestos,
        EstadoCuentaCombustible e, string? moneda, decimal? tipoCambio)
    {
        var convertible = DescargaXML.Core.Reportes.ConversionMoneda.EsConvertible(moneda, tipoCambio);
        // Mxn yields null when the currency can't be converted, so MXN totals only grow when
        // conversion applies.
        decimal? Mxn(decimal v) => convertible
            ? Redondear(DescargaXML.Core.Reportes.ConversionMoneda.AMxn(v, moneda, tipoCambio)) : null;

        var resultado = impuestos.ToList();
        // Each transfer is paired with its load's Importe, which becomes the base. For example,
        // loads of 100 and 50 with IVA 0.16 transfers of 16 and 8 give group (002, 0.16) with base
        // 150 and tax 24. A load carrying both IVA and IEPS counts its Importe in both bases.
        foreach (var g in e.Consumos
            .SelectMany(c => c.Traslados.Select(t => (c.Importe, t)))
            .GroupBy(x => (x.t.Impuesto, x.t.TasaOCuota)))
        {
            var importe = Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero);
            var trasladado = Math.Round(g.Sum(x => x.t.Importe), 2, MidpointRounding.AwayFromZero);

            var idx = resultado.FindIndex(f => f.Origen == OrigenImpuesto.Comprobante
                && f.Tipo == TipoImpuesto.Traslado && f.TipoFactor == "Tasa"
                && f.Impuesto == g.Key.Impuesto && f.TasaOCuota == g.Key.TasaOCuota);
            if (idx >= 0)
            {
                var f = resultado[idx];
                // A null Base counts as 0; BaseMxn is left untouched when not convertible.
                resultado[idx] = f with
                {
                    Base = (f.Base ?? 0) + importe,
                    Importe = f.Importe + trasladado,
                    BaseMxn = convertible ? (f.BaseMxn ?? 0) + (Mxn(importe) ?? 0) : f.BaseMxn,
                    ImporteMxn = f.ImporteMxn + (Mxn(trasladado) ?? 0)
                };
            }
            else
            {
                resultado.Add(new ImpuestoLeido(OrigenImpuesto.Comprobante, TipoImpuesto.Traslado,
                    g.Key.Impuesto, "Tasa", g.Key.TasaOCuota,
                    Mxn(importe), Mxn(trasladado) ?? 0, trasladado, importe, moneda?.Trim().ToUpperInvariant()));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Accepts the name or the code in any case and normalizes it to the code; anything else
    /// returns null so the transfer is dropped.
    /// </summary>
    private static string? Impuesto(string? valor) => valor?.Trim().ToUpperInvariant() switch
    {
        "IVA" or "002" => "002",
        "IEPS" or "003" => "003",
        _ => null
    };

    private static string? Texto(XElement e, string nombre)
    {
        var v = e.Attribute(nombre)?.Value;
        // An empty attribute is treated as absent, so Numero also returns null for it.
        return string.IsNullOrEmpty(v) ? null : v.Trim();
    }

    private static decimal? Numero(XElement e, string nombre) =>
        decimal.TryParse(Texto(e, nombre), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Null passes through unrounded.
    /// </summary>
    private static decimal? Redondear(decimal? valor) =>
        valor == null ? null : Math.Round(valor.Value, 2, MidpointRounding.AwayFromZero);
}
