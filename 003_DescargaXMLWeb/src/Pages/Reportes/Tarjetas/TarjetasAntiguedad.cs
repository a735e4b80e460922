using DescargaXML.Core.Reportes.EstadoCuenta;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

/// <summary>
/// Arma las tarjetas de la pantalla Antigüedad de Saldos a partir del resumen que el reporte ya
/// expone. Comparte las convenciones de <see cref="FormatoTarjeta"/> con las tarjetas de Anticipos
/// y Conciliación ADD.
/// </summary>
public static class TarjetasAntiguedad
{
    /// <summary>Da de alta las tres tarjetas del período: saldo, más de 90 días y contrapartes.</summary>
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<RenglonResumenEstadoCuenta> resumen)
    {
        if (resumen.Count == 0)
            return [];

        var saldo = FormatoTarjeta.PorMoneda(resumen.Select(r => (r.Moneda, r.Saldo)));

        // With more than one currency figure, each percentage line names its currency. With only
        // one, the line stays bare.
        bool varias = saldo.Count > 1;

        // El detalle porcentual se abre por cada moneda, en el orden en que salen las cifras.
        var detalle = resumen
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Moneda) ? "MXN" : r.Moneda.Trim().ToUpperInvariant())
            .Select(g => (Moneda: g.Key, Total: g.Sum(r => r.Saldo), Mas90: g.Sum(r => r.Mas90)))
            .OrderBy(g => g.Moneda == "MXN" ? 0 : 1)
            .ThenBy(g => g.Moneda, StringComparer.Ordinal)
            .Where(g => g.Total > 0m)
            .Select(g =>
            {
                // Example: Mas90 450 over Total 1,000 gives 45, truncated rather than rounded.
                // Groups with a non-positive total were dropped above, so there is no division by
                // zero. The clamp keeps the value within 0–100.
                int pct = Math.Clamp((int)(g.Mas90 * 100m / g.Total), 0, 100);
                string lado = varias ? " " + g.Moneda : "";
                return new DetalleTarjeta($"{pct}% del saldo{lado}");
            })
            .ToList();

        int facturas = resumen.Sum(r => r.Facturas);

        // Counts distinct RFCs with a positive balance, ignoring case. A counterpart with rows in
        // several currencies counts once.
        var porContraparte = resumen
            .Where(r => r.Saldo > 0m)
            .Select(r => r.RfcContraparte)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        return
        [
            new TarjetaResumen(
                Titulo: "Saldo",
                Cifras: saldo,
                Detalle:
                [
                    new DetalleTarjeta(
                        $"{FormatoTarjeta.N(facturas)} {(facturas == 1 ? "factura" : "facturas")}")
                ]),

            new TarjetaResumen(
                Titulo: "Más de 90 días",
                Cifras: FormatoTarjeta.PorMoneda(resumen.Select(r => (r.Moneda, r.Mas90))),
                Detalle: detalle),

            new TarjetaResumen(
                Titulo: "Contrapartes",
                Cifras:
                [
                    new CifraTarjeta(FormatoTarjeta.N(porContraparte), "con saldo")
                ],
                Detalle: [])
        ];
    }
}
