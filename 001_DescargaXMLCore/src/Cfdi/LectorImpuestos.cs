using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Lee los impuestos aplicados de cada comprobante para los reportes.
///
/// Lo que se lee depende del tipo de comprobante:
///   - Ingreso y Egreso: los traslados y las retenciones del nodo Impuestos del
///     comprobante. Si a un traslado le falta la Base, se suma la de los
///     traslados de concepto con el mismo impuesto, factor y tasa.
///   - Pagos 2.0: los impuestos salen de los complementos de Pago (TrasladoP y
///     RetencionP) y se convierten con el tipo de cambio de cada pago.
///   - Los demás tipos no devuelven filas.
///
/// Las filas se agrupan por origen, tipo, impuesto, tipo de factor, tasa o cuota
/// y moneda. Un traslado Cuota trae en TasaOCuota un importe por unidad, no un
/// porcentaje, así que nunca se junta con un traslado por Tasa.
/// </summary>
public static class LectorImpuestos
{
    private static readonly XNamespace Pagos20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";

    /// <summary>
    /// Lee y agrupa los impuestos de un comprobante. Devuelve una lista vacía
    /// para los tipos distintos de Ingreso, Egreso y Pago.
    /// </summary>
    public static IReadOnlyList<ImpuestoLeido> Leer(
        XElement raiz,
        string? tipoComprobante,
        string? moneda,
        decimal? tipoCambio)
    {
        // Only Pagos 2.0 complements produce rows for type P, so a Pagos 1.0 receipt returns an
        // empty list here even though FormaPagoDePagos reads it. An unknown or null type also
        // yields no rows.
        var filas = tipoComprobante switch
        {
            "I" or "E" => DelComprobante(raiz, moneda, tipoCambio),
            "P" => DePagos20(raiz),
            _ => [],
        };
        // Grouping always runs, even on an empty list, so callers always get one row per key.
        return Agrupar(filas);
    }

    /// <summary>
    /// Forma de pago predominante de un comprobante de tipo Pago (2.0 o 1.0). En
    /// los PPD el valor de la factura vale "99" (Por definir), que no aporta
    /// nada, así que se toma el de los complementos. Si hay varios, gana el de
    /// mayor monto; ante un empate, el del primero.
    /// </summary>
    public static string? FormaPagoDePagos(XElement raiz)
    {
        string? mejor = null;
        // Starts below zero so that a payment with zero or missing Monto can still win when it is
        // the only one.
        var mejorMonto = -1m;

        // 2.0 payments are visited before 1.0 ones, so on a tie the strict comparison below keeps
        // the 2.0 one.
        foreach (var pago in raiz.Descendants(Pagos20 + "Pago")
            .Concat(raiz.Descendants(Pagos10 + "Pago")))
        {
            var forma = Texto(pago, "FormaDePagoP");
            // Keys longer than two characters are skipped.
            if (forma is null || forma.Length > 2)
                continue;

            // Amounts are compared in pesos: 100 USD at 17.5 counts as 1750 and beats 1000 MXN. A
            // payment without a usable rate counts at face value.
            var monto = (Numero(pago, "Monto") ?? 0m) * (FactorPago(pago) ?? 1m);
            if (monto > mejorMonto)
            {
                mejorMonto = monto;
                mejor = forma;
            }
        }
        return mejor;
    }

    /// <summary>
    /// Ingresos y Egresos: los impuestos se toman del nodo Impuestos del
    /// comprobante; los traslados de los conceptos sólo aportan la base que falte
    /// y los exentos que el comprobante no declare.
    /// </summary>
    private static List<ImpuestoLeido> DelComprobante(
        XElement raiz, string? moneda, decimal? tipoCambio)
    {
        var filas = new List<ImpuestoLeido>();
        // Conversion is decided once for the whole comprobante, since Ingreso and Egreso carry a
        // single Moneda and TipoCambio.
        var convertible = DescargaXML.Core.Reportes.ConversionMoneda
            .EsConvertible(moneda, tipoCambio);

        // Sin un tipo de cambio válido las columnas en pesos quedan vacías.
        decimal? Mxn(decimal? cantidad) => convertible && cantidad.HasValue
            ? DescargaXML.Core.Reportes.ConversionMoneda.AMxn(
                cantidad.Value, moneda, tipoCambio)
            : null;
        // Upper-cased so the currency is part of the grouping key regardless of how it was
        // written.
        var mon = moneda?.Trim().ToUpperInvariant();

        XNamespace ns = raiz.Name.Namespace;
        var impuestos = raiz.Element(ns + "Impuestos");
        // Concept traslados are collected once. They supply missing bases and the exentos that the
        // comprobante does not declare.
        var trasladosConcepto = raiz.Elements(ns + "Conceptos")
            .Elements(ns + "Concepto")
            .Elements(ns + "Impuestos")
            .Elements(ns + "Traslados")
            .Elements(ns + "Traslado")
            .ToList();
        var traslados = impuestos?.Element(ns + "Traslados")
            ?.Elements(ns + "Traslado").ToList() ?? [];

        // Traslados del comprobante. Si falta la Base, se suma la de los
        // traslados de concepto equivalentes. Un exento puede venir sin importe.
        foreach (var traslado in traslados)
        {
            var impuesto = NormalizarImpuesto(Texto(traslado, "Impuesto"));
            if (impuesto is null)
                continue;

            // A missing TipoFactor gives a null factor that still counts as valid, so the traslado
            // is kept. Unknown text drops only this traslado.
            var factor = NormalizarTipoFactor(Texto(traslado, "TipoFactor"), out var válido);
            if (!válido)
                continue;

            var tasa = Numero(traslado, "TasaOCuota");
            var importe = Numero(traslado, "Importe");
            // Only an Exento may lack Importe. It is then recorded with amount 0.
            if (importe is null && factor != "Exento")
                continue;

            // An explicit Base always wins. If no concept matches, the base stays null rather than
            // 0.
            var baseTraslado = Numero(traslado, "Base")
                ?? SumaBaseConceptos(trasladosConcepto, impuesto, factor, tasa);

            filas.Add(new ImpuestoLeido(
                OrigenImpuesto.Comprobante,
                TipoImpuesto.Traslado,
                impuesto,
                factor,
                tasa,
                Redondear(Mxn(baseTraslado)),
                Redondear(Mxn(importe ?? 0m)) ?? 0m,
                Redondear(importe ?? 0m) ?? 0m,
                Redondear(baseTraslado),
                mon));
        }

        // Si el comprobante no declara traslados exentos, se toman de los
        // conceptos que declaran TipoFactor Exento, agrupados por impuesto, y se
        // dejan sin tasa a propósito. Un exento no es un traslado de 0 por ciento,
        // así que a la tasa no se le inventa un número que no existe en el CFDI.
        if (!traslados.Any(t => Texto(t, "TipoFactor") == "Exento"))
        {
            var dicExentos = trasladosConcepto
                .Where(t => Texto(t, "TipoFactor") == "Exento"
                            && NormalizarImpuesto(Texto(t, "Impuesto")) is not null)
                .GroupBy(t => NormalizarImpuesto(Texto(t, "Impuesto"))!)
                .ToList();
            foreach (var grupo in dicExentos)
            {
                // A concept exento without Base adds 0 to the group.
                var baseExento = grupo.Sum(t => Numero(t, "Base") ?? 0m);
                filas.Add(new ImpuestoLeido(
                    OrigenImpuesto.Comprobante,
                    TipoImpuesto.Traslado,
                    grupo.Key,
                    "Exento",
                    null,
                    Redondear(Mxn(baseExento)),
                    0m,
                    0m,
                    Redondear(baseExento),
                    mon));
            }
        }

        // Retenciones: sin factor, sin tasa y sin base.
        var retenciones = impuestos?.Element(ns + "Retenciones")
            ?.Elements(ns + "Retencion") ?? Enumerable.Empty<XElement>();
        foreach (var retencion in retenciones)
        {
            var impuesto = NormalizarImpuesto(Texto(retencion, "Impuesto"));
            // Both the tax key and a parseable Importe are required. Otherwise the retention is
            // dropped.
            if (impuesto is null || Numero(retencion, "Importe") is not { } importe)
                continue;

            filas.Add(new ImpuestoLeido(
                OrigenImpuesto.Comprobante,
                TipoImpuesto.Retencion,
                impuesto,
                null,
                null,
                null,
                Redondear(Mxn(importe)) ?? 0m,
                Redondear(importe) ?? 0m,
                null,
                mon));
        }

        return filas;
    }

    /// <summary>
    /// Suma de la Base de los traslados del mismo impuesto, factor y tasa en
    /// todos los conceptos del comprobante, o nulo si no hay ninguno.
    /// </summary>
    private static decimal? SumaBaseConceptos(
        List<XElement> trasladosConcepto,
        string impuesto,
        string? factor,
        decimal? tasa)
    {
        // Rates compare as decimal values, so 0.160000 matches 0.16. A null factor or rate matches
        // only null.
        var grupo = trasladosConcepto.Where(t =>
            NormalizarImpuesto(Texto(t, "Impuesto")) == impuesto
            && NormalizarTipoFactor(Texto(t, "TipoFactor"), out _) == factor
            && Numero(t, "TasaOCuota") == tasa).ToList();
        return grupo.Count == 0 ? null : grupo.Sum(t => Numero(t, "Base") ?? 0m);
    }

    /// <summary>
    /// Complemento de Pagos 2.0. Los montos vienen en la moneda del pago, así que
    /// las columnas en pesos se calculan con el TipoCambioP de cada pago. Los
    /// pagos sin un tipo de cambio válido se omiten.
    /// </summary>
    private static List<ImpuestoLeido> DePagos20(XElement raiz)
    {
        var filas = new List<ImpuestoLeido>();
        foreach (var pago in raiz.Descendants(Pagos20 + "Pago"))
        {
            // Each payment is converted with its own factor, never with the comprobante's.
            var factor = FactorPago(pago);

            decimal? Mxn(decimal? monto) => factor is null || monto is null
                ? null
                : Math.Round(monto.Value * factor.Value, 2, MidpointRounding.AwayFromZero);

            var impuestosP = pago.Element(Pagos20 + "ImpuestosP");
            // A payment without a usable factor is skipped entirely, including its amounts in the
            // original currency.
            if (factor is null || impuestosP is null)
                continue;

            var moneda = Texto(pago, "MonedaP")?.ToUpperInvariant();

            foreach (var traslado in impuestosP
                .Elements(Pagos20 + "TrasladosP")
                .Elements(Pagos20 + "TrasladoP"))
            {
                var impuesto = NormalizarImpuesto(Texto(traslado, "ImpuestoP"));
                if (impuesto is null)
                    continue;

                var factorTraslado = NormalizarTipoFactor(
                    Texto(traslado, "TipoFactorP"), out var válido);
                if (!válido)
                    continue;

                var importe = Numero(traslado, "ImporteP");
                if (importe is null && factorTraslado != "Exento")
                    continue;

                filas.Add(new ImpuestoLeido(
                    OrigenImpuesto.Pago,
                    TipoImpuesto.Traslado,
                    impuesto,
                    factorTraslado,
                    Numero(traslado, "TasaOCuotaP"),
                    Mxn(Numero(traslado, "BaseP")),
                    Redondear(Mxn(importe ?? 0m)) ?? 0m,
                    Redondear(importe ?? 0m) ?? 0m,
                    Redondear(Numero(traslado, "BaseP")),
                    moneda));
            }

            foreach (var retencion in impuestosP
                .Elements(Pagos20 + "RetencionesP")
                .Elements(Pagos20 + "RetencionP"))
            {
                var impuesto = NormalizarImpuesto(Texto(retencion, "ImpuestoP"));
                var importe = Numero(retencion, "ImporteP");
                if (impuesto is null || importe is null)
                    continue;

                filas.Add(new ImpuestoLeido(
                    OrigenImpuesto.Pago,
                    TipoImpuesto.Retencion,
                    impuesto,
                    null,
                    null,
                    null,
                    Redondear(Mxn(importe)) ?? 0m,
                    Math.Round(importe.Value, 2, MidpointRounding.AwayFromZero),
                    null,
                    moneda));
            }

        }
        return filas;
    }

    /// <summary>
    /// MXN por unidad de la moneda del pago, o nulo si el factor no puede
    /// calcularse. Un comprobante puede traer cualquier valor en TipoCambioP y
    /// el lector no se cae con cualquier cosa, sólo deja la fila sin convertir.
    /// </summary>
    private static decimal? FactorPago(XElement pago)
    {
        var moneda = Texto(pago, "MonedaP");
        if (moneda is null)
            return null;
        // MXN always converts at 1, whatever TipoCambioP says.
        if (moneda.Equals("MXN", StringComparison.OrdinalIgnoreCase))
            return 1m;
        // Zero, negative or unparseable rates give null, which leaves the payment unconverted.
        return Numero(pago, "TipoCambioP") is { } tc && tc > 0m ? tc : null;
    }

    /// <summary>
    /// Une los impuestos del mismo origen, tipo, clave, factor, tasa o cuota y
    /// moneda para que el reporte quede con una fila por impuesto. Tasa y cuota
    /// del mismo impuesto NO se juntan: la cuota no es un porcentaje.
    /// </summary>
    private static IReadOnlyList<ImpuestoLeido> Agrupar(List<ImpuestoLeido> filas)
    {
        return filas
            .GroupBy(f => (f.Origen, f.Tipo, f.Impuesto, f.TipoFactor, f.TasaOCuota, f.Moneda))
            .Select(g =>
            {
                // Fields outside the sums come from the first row. A base stays null only when
                // every row lacks it: bases 100 and null give 100.
                var primero = g.First() with
                {
                    BaseMxn = g.Any(f => f.BaseMxn.HasValue)
                        ? g.Sum(f => f.BaseMxn ?? 0m)
                        : null,
                    ImporteMxn = g.Sum(f => f.ImporteMxn),
                    Importe = g.Sum(f => f.Importe),
                    Base = g.Any(f => f.Base.HasValue)
                        ? g.Sum(f => f.Base ?? 0m)
                        : null,
                };
                return primero;
            })
            .ToList();
    }

    private static string? Texto(XElement e, string nombre)
    {
        // Falls back to the same name with a lower-case first letter, e.g. "Importe" then
        // "importe". The name must not be empty.
        var valor = e.Attribute(nombre)?.Value
            ?? e.Attribute(char.ToLowerInvariant(nombre[0]) + nombre[1..])?.Value;
        // Blank or whitespace-only values count as absent.
        return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
    }

    /// <summary>
    /// NumberStyles.Number accepts signs and thousands separators, so "1,234.50" reads as 1234.50.
    /// Exponents fail, and a failure gives null instead of throwing.
    /// </summary>
    private static decimal? Numero(XElement e, string nombre) =>
        decimal.TryParse(
            Texto(e, nombre),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var valor)
        ? valor
        : null;

    /// <summary>Claves 001 ISR, 002 IVA, 003 IEPS y sus nombres en texto.</summary>
    private static string? NormalizarImpuesto(string? valor) => valor?.ToUpperInvariant() switch
    {
        "001" or "ISR" => "001",
        "002" or "IVA" => "002",
        "003" or "IEPS" => "003",
        _ => null,
    };

    private static string? NormalizarTipoFactor(string? valor, out bool válido)
    {
        // A null value is treated as valid, so traslados without TipoFactor are not discarded.
        válido = true;
        if (valor is null)
            return null;

        var normalizado = valor.ToUpperInvariant() switch
        {
            "TASA" => "Tasa",
            "CUOTA" => "Cuota",
            "EXENTO" => "Exento",
            _ => null,
        };
        // Un valor raro no marca a todo el XML como inválido, sólo ese traslado.
        válido = normalizado is not null;
        return normalizado;
    }

    /// <summary>
    /// Rounds midpoints away from zero: 2.345 becomes 2.35, not the 2.34 that banker's rounding
    /// would give.
    /// </summary>
    private static decimal? Redondear(decimal? valor) => valor is { } v
        ? Math.Round(v, 2, MidpointRounding.AwayFromZero)
        : null;
}
