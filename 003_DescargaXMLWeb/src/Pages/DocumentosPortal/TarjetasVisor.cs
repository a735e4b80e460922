/*
 * Builds the visor's summary cards. Facturas groups tables by direction and sums their monthly
 * totals. Nomina maps one yearly payroll summary to six cards, adding the salary and asimilados
 * figures where both apply.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using DescargaXML.Web.Pages.VisorSat;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Tarjetas de Facturas y Nómina del visor, precalculadas en el handler sobre el
/// conjunto COMPLETO filtrado, no sobre la página visible.
/// </summary>
public static class TarjetasVisor
{
    /// <summary>
    /// Makes a card with one figure and omits the detail line when detalle is null.
    /// </summary>
    private static TarjetaResumen T(string titulo, string cifra, string? detalle = null) =>
        new(titulo, [new(cifra)], detalle is null ? [] : [new(detalle)]);

    public static IReadOnlyList<TarjetaResumen> Facturas(IReadOnlyList<TablaSentidoVisor> tablas)
    {
        // Several tables can share a direction, and all their Total entries are flattened
        // together. For example, Emitidas tables with 3 and 2 entries give 5 summaries.
        IEnumerable<Core.VisorSat.ResumenFacturasMes> De(SentidoVisor s) =>
            tablas.Where(t => t.Sentido == s).SelectMany(t => t.Total.Values);
        // Materialized once because each list is enumerated by several sums below.
        var emi = De(SentidoVisor.Emitidas).ToList();
        var rec = De(SentidoVisor.Recibidas).ToList();
        return
        [
            T("Emitidas vigentes", FormatoTarjeta.N(emi.Sum(r => r.Vigentes)), FormatoTarjeta.Pesos(emi.Sum(r => r.Total))),
            T("Recibidas vigentes", FormatoTarjeta.N(rec.Sum(r => r.Vigentes)), FormatoTarjeta.Pesos(rec.Sum(r => r.Total))),
            T("Canceladas", FormatoTarjeta.N(emi.Sum(r => r.Canceladas) + rec.Sum(r => r.Canceladas)), "emitidas y recibidas"),
            T("IVA trasladado", FormatoTarjeta.Pesos(emi.Sum(r => r.TrasIva)), "de las emitidas"),
        ];
    }

    public static IReadOnlyList<TarjetaResumen> Nomina(VisorNominaAnual a) =>
    [
        T("Total pagado", FormatoTarjeta.Pesos(a.TotalSalarios + a.TotalAsimilados)),
        T("Exento", FormatoTarjeta.Pesos(a.TotalExento)),
        T("Subsidio", FormatoTarjeta.Pesos(a.SubsidioEntregado)),
        T("Trabajadores", FormatoTarjeta.N(a.TrabajadoresSalarios + a.TrabajadoresAsimilados),
            $"{a.TrabajadoresSalarios} sueldos · {a.TrabajadoresAsimilados} asimilados"),
        T("ISR retenido", FormatoTarjeta.Pesos(a.IsrRetenido)),
        T("ISR enterado", FormatoTarjeta.Pesos(a.IsrEnterado)),
    ];
}
