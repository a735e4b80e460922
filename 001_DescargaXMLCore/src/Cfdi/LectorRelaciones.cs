/*
 * Flattens the relationships in a parsed CFDI into RelacionLeida records. Payment complement
 * documents in both the Pagos 2.0 and 1.0 namespaces become Pago entries, with amounts,
 * installment, balances, payment date and form, and per-document taxes converted to MXN through
 * AMxn. CfdiRelacionados groups become Relacionado entries that carry only the UUID and relation
 * type. Entries with a blank or over-long UUID are skipped. All payment entries come first, 2.0
 * before 1.0, then related ones.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

public sealed record RelacionLeida(
    OrigenRelacion Origen,
    string UuidRelacionado,
    string? TipoRelacion,
    decimal? ImportePagado,
    string? MonedaDocumento,
    int? NumParcialidad,
    decimal? SaldoAnterior,
    decimal? SaldoInsoluto,
    DateTime? FechaPago,
    string? FormaPagoPago,
    decimal? EquivalenciaDR = null,
    string? ObjetoImpDR = null,
    decimal? TipoCambioPago = null,
    IReadOnlyList<ImpuestoDRLeido>? ImpuestosDR = null);

public static class LectorRelaciones
{
    private static readonly XNamespace Pagos20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";

    public static IReadOnlyList<RelacionLeida> Leer(XElement raiz)
    {
        var relaciones = new List<RelacionLeida>();

        // Descendants finds Pago nodes at any depth. Each node's own namespace is then used for
        // its children, so both versions read correctly.
        foreach (var pago in raiz.Descendants(Pagos20 + "Pago").Concat(raiz.Descendants(Pagos10 + "Pago")))
        {
            var nsPago = pago.Name.Namespace;
            var fechaPago = Fecha(pago, "FechaPago");
            // Codes are truncated rather than rejected: FormaDePagoP keeps at most 2 characters,
            // and MonedaDR is uppercased and kept to 3 characters.
            var formaP = Recortar(Texto(pago, "FormaDePagoP"), 2);
            var monedaP = Texto(pago, "MonedaP")?.ToUpperInvariant();
            var tcp = Numero(pago, "TipoCambioP");

            foreach (var dr in pago.Elements(nsPago + "DoctoRelacionado"))
            {
                var uuid = Uuid(Texto(dr, "IdDocumento"));
                if (uuid is null) continue;
                var monedaDr = Recortar(Texto(dr, "MonedaDR")?.ToUpperInvariant(), 3);
                var equivalencia = Numero(dr, "EquivalenciaDR");
                // EquivalenciaDR wins when present, else TipoCambioDR is used. The chosen value is
                // stored as EquivalenciaDR and is also the divisor for the tax conversion.
                decimal? tcDr = equivalencia ?? Numero(dr, "TipoCambioDR");

                relaciones.Add(new RelacionLeida(
                    OrigenRelacion.Pago, uuid, null,
                    Numero(dr, "ImpPagado"), monedaDr,
                    Entero(dr, "NumParcialidad"), Numero(dr, "ImpSaldoAnt"), Numero(dr, "ImpSaldoInsoluto"),
                    fechaPago, formaP,
                    tcDr, Recortar(Texto(dr, "ObjetoImpDR"), 2), tcp,
                    ImpuestosDR(dr.Element(nsPago + "ImpuestosDR"), nsPago, tcDr, monedaP, tcp)));
            }
        }

        // Only direct CfdiRelacionados children of the root, in the root's namespace, are read.
        var nsComp = raiz.Name.Namespace;
        foreach (var grupo in raiz.Elements(nsComp + "CfdiRelacionados"))
        {
            var tipo = Recortar(Texto(grupo, "TipoRelacion"), 2);
            foreach (var rel in grupo.Elements(nsComp + "CfdiRelacionado"))
            {
                var uuid = Uuid(Texto(rel, "UUID"));
                if (uuid is null) continue;
                // Every UUID in a group shares that group's TipoRelacion, and all payment fields
                // stay null.
                relaciones.Add(new RelacionLeida(OrigenRelacion.Relacionado, uuid, tipo, null, null, null, null, null, null, null));
            }
        }

        return relaciones;
    }

    /// <summary>
    /// Accepts any non-blank text of up to 36 characters after trimming and uppercases it; the UUID
    /// format itself is not checked.
    /// </summary>
    private static string? Uuid(string? v) => !string.IsNullOrWhiteSpace(v) && v.Trim().Length <= 36 ? v.Trim().ToUpperInvariant() : null;
    private static string? Recortar(string? valor, int longitudMaxima) => valor is null ? null : valor.Length <= longitudMaxima ? valor : valor[..longitudMaxima];
    /// <summary>
    /// Blank attributes become null, so the number, integer and date readers also give null for
    /// missing or empty attributes.
    /// </summary>
    private static string? Texto(XElement e, string nombre) => e.Attribute(nombre)?.Value is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
    private static decimal? Numero(XElement e, string nombre) => decimal.TryParse(Texto(e, nombre), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static int? Entero(XElement e, string nombre) => int.TryParse(Texto(e, nombre), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static DateTime? Fecha(XElement e, string nombre) => DateTime.TryParse(Texto(e, nombre), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    /// <summary>
    /// A missing ImpuestosDR node yields an empty list; otherwise transfers are added before
    /// withholdings.
    /// </summary>
    private static IReadOnlyList<ImpuestoDRLeido> ImpuestosDR(XElement? nodo, XNamespace ns, decimal? equivalencia, string? monedaP, decimal? tipoCambioP)
    {
        if (nodo is null) return [];
        var lista = new List<ImpuestoDRLeido>();

        void Agregar(TipoImpuesto tipo, XElement e)
        {
            // A missing ImporteDR is read as 0, so the amount is always converted. A missing
            // BaseDR stays null and so does its converted value.
            var importeDr = Numero(e, "ImporteDR") ?? 0m;
            var baseDr = Numero(e, "BaseDR");
            lista.Add(new ImpuestoDRLeido(
                tipo,
                Texto(e, "ImpuestoDR") ?? "",
                Texto(e, "TipoFactorDR"),
                Numero(e, "TasaOCuotaDR"),
                baseDr, importeDr,
                baseDr is { } b ? AMxn(b, equivalencia, monedaP, tipoCambioP) : null,
                AMxn(importeDr, equivalencia, monedaP, tipoCambioP)));
        }

        foreach (var t in nodo.Element(ns + "TrasladosDR")?.Elements(ns + "TrasladoDR") ?? Enumerable.Empty<XElement>())
            Agregar(TipoImpuesto.Traslado, t);
        foreach (var r in nodo.Element(ns + "RetencionesDR")?.Elements(ns + "RetencionDR") ?? Enumerable.Empty<XElement>())
            Agregar(TipoImpuesto.Retencion, r);

        return lista;
    }

    /// <summary>
    /// Divides by the equivalence when it is positive, else by 1, to get the payment-currency
    /// amount. MXN, empty or absent payment currency is used as is; otherwise it is multiplied by a
    /// positive exchange rate, or the result is null. For example, 1000 / 20 = 50, then × 17.5 =
    /// 875.00. Results are rounded to 2 places away from zero.
    /// </summary>
    internal static decimal? AMxn(decimal importeDR, decimal? equivalencia, string? monedaP, decimal? tipoCambioP)
    {
        var enMonedaP = importeDR / (equivalencia is > 0m ? equivalencia.Value : 1m);
        decimal? enMxn = monedaP is null or "" or "MXN"
            ? enMonedaP
            : tipoCambioP is > 0m ? enMonedaP * tipoCambioP.Value : null;
        return enMxn is { } v ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : null;
    }
}
