/*
 * Builds the four EFOS/69-B summary cards from the whole provider list: two situation counts,
 * invoices with their MXN total, and open pendings. Each card's link or detail line appears only
 * when its figure is nonzero.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Efos;
using DescargaXML.Web.Pages.Reportes.Tarjetas;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Tarjetas resumen de la grilla EFOS/69-B, precalculadas en el handler sobre el
/// conjunto COMPLETO filtrado (no solo la página visible).
/// </summary>
public static class TarjetasEfos
{
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<ProveedorEfosVista> proveedores,
        Func<SituacionEfos, string> urlSituacion,
        string urlDespacho)
    {
        // Sums invoices across providers rather than counting providers, and the MXN total is
        // shown only when this sum is above zero.
        int facturas = proveedores.Sum(p => p.Resumen.Facturas);
        int abiertos = proveedores.Count(p => p.EstadoPendiente == EstadoPendiente.Abierto);
        // Counts providers in situation s. For example, no Presunto providers gives a card showing
        // 0 with no "Ver →" link.
        TarjetaResumen Tarjeta(string titulo, SituacionEfos s)
        {
            int n = proveedores.Count(p => p.Situacion == s);
            return new(titulo, [new(FormatoTarjeta.N(n))], n == 0 ? [] : [new("Ver →", urlSituacion(s))]);
        }
        return
        [
            Tarjeta("Definitivos", SituacionEfos.Definitivo),
            Tarjeta("Presuntos", SituacionEfos.Presunto),
            new("Facturas con EFOS", [new(FormatoTarjeta.N(facturas))],
                facturas == 0 ? [] : [new(FormatoTarjeta.Pesos(proveedores.Sum(p => p.Resumen.TotalMxn)) + " MXN")]),
            new("Pendientes abiertos", [new(FormatoTarjeta.N(abiertos))],
                abiertos == 0 ? [] : [new("Ver en Despacho →", urlDespacho)]),
        ];
    }
}
