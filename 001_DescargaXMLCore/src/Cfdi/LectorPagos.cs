/*
 * Reads a payment complement from a parsed XML document and condenses all its Pago elements into
 * one DatosPago summary of currency, exchange rate, latest payment date and amounts. Leer prefers
 * the Pagos20 namespace and falls back to Pagos10, where only the common fields are filled. For
 * the Pagos20 form, DatosComunes first decides whether the payments share one usable currency, and
 * only then are per-payment taxes summed. When present, the Totales element supplies the tax
 * totals used to derive the MXN amount. Amounts are rounded to two decimals away from zero, and
 * unreadable attribute values become null instead of raising errors.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

public static class LectorPagos
{
    private static readonly XNamespace Pagos20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";

    /// <summary>
    /// Returns null when neither namespace has a Pagos element anywhere below raiz, and only the
    /// first Pagos element found is read. pagoMontoMxn is used only in the Pagos20 path.
    /// </summary>
    public static DatosPago? Leer(XElement raiz, decimal? pagoMontoMxn)
    {
        var pagos20 = raiz.Descendants(Pagos20 + "Pagos").FirstOrDefault();
        if (pagos20 is not null)
        {
            var pagos = pagos20.Elements(Pagos20 + "Pago").ToList();
            var totales = pagos20.Element(Pagos20 + "Totales");
            return LeerPagos20(pagos, totales, pagoMontoMxn);
        }

        var pagos10 = raiz.Descendants(Pagos10 + "Pagos").FirstOrDefault();
        if (pagos10 is not null)
        {
            var pagos = pagos10.Elements(Pagos10 + "Pago").ToList();
            return LeerPagos10(pagos);
        }

        return null;
    }

    private static DatosPago LeerPagos20(List<XElement> pagos, XElement? totales, decimal? pagoMontoMxn)
    {
        // simultaneos is true only when every payment has a usable MonedaP and at most one
        // distinct currency appears.
        var (moneda, tipoCambio, fechaMaxima, simultaneos, sumaMontos) = DatosComunes(pagos);
        decimal? ivaAplicable = null, retenciones = null;

        // Factor 1 is applied here even to foreign-currency payments, so ivaAplicable and
        // retenciones stay in the payments' own currency, like sumaMontos.
        if (simultaneos)
            (ivaAplicable, retenciones) = AgregarTrasladadosYRetenciones(pagos, Pagos20, _ => 1m);

        // Null when sumaMontos or ivaAplicable is null. For example, sumaMontos 116, traslados 16
        // and retenciones 4 give 116 - 16 + 4 = 104.
        decimal? subtotal = Subtotal(sumaMontos, ivaAplicable, retenciones);

        decimal? trasladosIva, retenidosIva;
        if (totales is not null)
        {
            // Missing or unparsable IVA totals count as zero here.
            var ivaEsperado = (DecimalTolerante(totales, "TotalTrasladosImpuestoIVA16") ?? 0m)
                              + (DecimalTolerante(totales, "TotalTrasladosImpuestoIVA8") ?? 0m)
                              + (DecimalTolerante(totales, "TotalTrasladosImpuestoIVA0") ?? 0m);
            // Transfers outside the IVA totals are summed from the payments after converting to
            // MXN. One unconvertible payment that has such transfers makes trasladosIva null.
            var noIva = SumaTrasladadosNoIva(pagos, Pagos20, FactorConvertiblePago);
            trasladosIva = noIva is null ? null : Redondear(ivaEsperado + noIva);
            var totalRetenciones = new[] {"TotalRetencionesIVA", "TotalRetencionesISR", "TotalRetencionesIEPS"}
                .Select(a => DecimalTolerante(totales, a)).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            // Retentions are reported only if at least one total parsed and either the sum is
            // non-zero or some RetencionP node exists. A zero total with no nodes yields null, so
            // "none" differs from "zero".
            retenidosIva = totalRetenciones.Count > 0 &&
                           (totalRetenciones.Sum() != 0m || HayNodosRetencionP(pagos, Pagos20))
                ? Redondear(totalRetenciones.Sum())
                : null;
        }
        else
            (trasladosIva, retenidosIva) = AgregarTrasladadosYRetenciones(pagos, Pagos20, FactorConvertiblePago);

        // Null when pagoMontoMxn or trasladosIva is null.
        var montoPagoMn = Subtotal(pagoMontoMxn, trasladosIva, retenidosIva);
        return new DatosPago(moneda, tipoCambio, fechaMaxima, subtotal, ivaAplicable, retenciones, sumaMontos,
            montoPagoMn, trasladosIva, retenidosIva);
    }

    /// <summary>
    /// Retentions are added back to the amount, and a null retenidos counts as zero. A null monto
    /// or trasladados makes the whole result null.
    /// </summary>
    private static decimal? Subtotal(decimal? monto, decimal? trasladados, decimal? retenidos) =>
        monto is null || trasladados is null ? null : Redondear(monto.Value - trasladados.Value + (retenidos ?? 0));

    private static DatosPago LeerPagos10(List<XElement> pagos)
    {
        var (moneda, tipoCambio, fechaMaxima, _, sumaMontos) = DatosComunes(pagos);
        // Tax-derived fields are left null in this form.
        return new DatosPago(moneda, tipoCambio, fechaMaxima, null, null, null, sumaMontos, null, null, null);
    }

    private static (string? Moneda, decimal? TipoCambio, DateTime? FechaMaxima, bool Simultaneos, decimal?
        Monto) DatosComunes(List<XElement> pagos)
    {
        var monedas = pagos.Select(MonedaPNormalizada).ToList();
        var todasConvertibles = monedas.All(m => m is not null);
        var distintas = monedas.Where(m => m is not null).Select(m => m!).Distinct().ToList();
        // For example, "MXN" and "usd" normalize to two distinct codes, so simultaneos is false
        // and moneda becomes "Varias". An empty list gives simultaneos true and moneda null.
        var simultaneos = todasConvertibles && distintas.Count <= 1;
        var moneda = !todasConvertibles
            ? null
            : distintas.Count switch
            {
                0 => null,
                1 => distintas[0],
                _ => "Varias"
            };
        var tipos = pagos.Select(p => DecimalTolerante(p, "TipoCambioP")).Where(v => v.HasValue).Select(v => v!.Value)
            .Distinct().ToList();
        // Payments without TipoCambioP are ignored, so a single rate among missing ones is still
        // kept.
        var tipoCambio = simultaneos && tipos.Count == 1 ? tipos[0] : (decimal?)null;
        var fechasRaw = pagos.Select(p => FechaTolerante(p, "FechaPago")).Where(f => f.HasValue).Select(f => f!.Value)
            .ToList();
        var fechaMaxima = fechasRaw.Count > 0 ? fechasRaw.Max() : (DateTime?)null;
        decimal sumaMontos = 0;
        var montosOk = true;
        var algunMontoLeido = false;
        foreach (var p in pagos)
        {
            var bruto = p.Attribute("Monto")?.Value;
            // A missing or empty Monto is skipped. A present value that fails to parse sets
            // montosOk false, which nulls the total below.
            if (string.IsNullOrEmpty(bruto)) continue;
            if (!decimal.TryParse(bruto, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor))
            {
                montosOk = false;
                continue;
            }

            sumaMontos += valor;
            algunMontoLeido = true;
        }

        // For example, amounts 100.005 and 50 sum to 150.005, which rounds to 150.01.
        var monto = simultaneos && montosOk && algunMontoLeido ? Redondear(sumaMontos) : null;
        return (moneda, tipoCambio, fechaMaxima, simultaneos, monto);
    }

    private static ResultadoTrasladosRetenciones AgregarTrasladadosYRetenciones(List<XElement> pagos,
        XNamespace ns, Func<XElement, decimal?> factorPorPago)
    {
        decimal traslSuma = 0, retenSuma = 0;
        var huboRetencion = false;
        foreach (var pago in pagos)
        {
            var factor = factorPorPago(pago);
            // One payment without a factor abandons the whole sum, so both results are null rather
            // than partial.
            if (factor is null) return new ResultadoTrasladosRetenciones(null, null);
            var impuestosP = pago.Element(ns + "ImpuestosP");
            if (impuestosP is null) continue;
            foreach (var traslado in impuestosP.Elements(ns + "TrasladosP").Elements(ns + "TrasladoP"))
            {
                // Each converted importe is rounded to cents before being added, so the total can
                // differ from rounding the raw sum.
                var importeP = DecimalTolerante(traslado, "ImporteP");
                if (importeP is not null)
                    traslSuma += Math.Round(importeP.Value * factor.Value, 2, MidpointRounding.AwayFromZero);
            }

            foreach (var retencion in impuestosP.Elements(ns + "RetencionesP").Elements(ns + "RetencionP"))
            {
                var importeP = DecimalTolerante(retencion, "ImporteP");
                if (importeP is null) continue;
                retenSuma += Math.Round(importeP.Value * factor.Value, 2, MidpointRounding.AwayFromZero);
                huboRetencion = true;
            }
        }

        // Retenidos stays null when no RetencionP had a parsable ImporteP, and Subtotal then
        // treats it as zero.
        return new ResultadoTrasladosRetenciones(Redondear(traslSuma), huboRetencion ? Redondear(retenSuma) : null);
    }

    private static decimal? SumaTrasladadosNoIva(List<XElement> pagos, XNamespace ns,
        Func<XElement, decimal?> factorPorPago)
    {
        decimal suma = 0;
        foreach (var pago in pagos)
        {
            var impuestosP = pago.Element(ns + "ImpuestosP");
            if (impuestosP is null) continue;
            var trasladosNoIva = impuestosP.Elements(ns + "TrasladosP").Elements(ns + "TrasladoP")
                .Where(t => !string.Equals(Texto(t, "ImpuestoP"), "002", StringComparison.Ordinal)).ToList();
            if (trasladosNoIva.Count == 0) continue;
            // A factor is required only for payments that have such transfers, so a foreign
            // payment lacking a rate does no harm when it has none.
            var factor = factorPorPago(pago);
            if (factor is null) return null;
            foreach (var traslado in trasladosNoIva)
            {
                var importeP = DecimalTolerante(traslado, "ImporteP");
                if (importeP is not null)
                    suma += Math.Round(importeP.Value * factor.Value, 2, MidpointRounding.AwayFromZero);
            }
        }

        return Redondear(suma);
    }

    /// <summary>
    /// True if any payment has at least one RetencionP element, whatever its ImporteP holds.
    /// </summary>
    private static bool HayNodosRetencionP(List<XElement> pagos, XNamespace ns) =>
        pagos.Any(p => p.Element(ns + "ImpuestosP")?.Element(ns + "RetencionesP")?.Elements(ns + "RetencionP")
            .Any() == true);

    private static decimal? FactorConvertiblePago(XElement pago)
    {
        var moneda = MonedaPNormalizada(pago);
        if (moneda is null) return null;
        if (moneda == "MXN") return 1m;
        var tipoCambio = DecimalTolerante(pago, "TipoCambioP");
        // MXN gives 1. Other currencies need a positive TipoCambioP, otherwise null marks the
        // payment as unconvertible.
        return tipoCambio is not null && tipoCambio.GetValueOrDefault() > 0 ? tipoCambio : null;
    }

    private static string? MonedaPNormalizada(XElement pago)
    {
        var moneda = Texto(pago, "MonedaP");
        if (moneda is null) return null;
        var normalizada = moneda.ToUpperInvariant();
        // Codes longer than three characters, such as "PESOS", become null and make the payment
        // unconvertible.
        return normalizada.Length is > 0 and <= 3 ? normalizada : null;
    }

    private static string? Texto(XElement e, string nombre)
    {
        var valor = e.Attribute(nombre)?.Value;
        // Whitespace-only values pass the length check and trim to an empty string. For MonedaP,
        // that empty string then fails the length check in MonedaPNormalizada.
        return valor is null || valor.Length <= 0 ? null : valor.Trim();
    }

    private static decimal? DecimalTolerante(XElement? e, string nombre)
    {
        if (e is null) return null;
        var texto = Texto(e, nombre);
        // NumberStyles.Number with the invariant culture accepts "1,234.50" but rejects exponents
        // such as "1e3".
        return texto is not null && decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)
            ? valor
            : null;
    }

    private static DateTime? FechaTolerante(XElement e, string nombre)
    {
        var texto = Texto(e, nombre);
        // Dates are parsed with the invariant culture, and DatosComunes keeps the latest one that
        // parses.
        return texto is not null && DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var valor)
            ? valor
            : null;
    }

    private static decimal? Redondear(decimal? v) => v is { } d ? Math.Round(d, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Deconstructed directly into the tuple assignments in LeerPagos20.
    /// </summary>
    private readonly record struct ResultadoTrasladosRetenciones(decimal? Trasladados, decimal? Retenidos);
}
