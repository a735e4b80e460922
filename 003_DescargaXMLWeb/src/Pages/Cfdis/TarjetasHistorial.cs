using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages.Reportes.Tarjetas;

namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>
/// Tarjetas del historial de CFDI, sobre todo el resultado filtrado: totales, carga al ADD,
/// cancelados e IVA facturado.
/// </summary>
public static class TarjetasHistorial
{
    /// <param name="url">Arma la liga de la lista con los parámetros que agrega la tarjeta
    /// (Estado, Estatus).</param>
    /// <param name="urlIva">La liga al reporte de IVA en flujo.</param>
    public static IReadOnlyList<TarjetaResumen> Armar(ResumenCfdis r, Func<string, string> url, string urlIva)
    {
        string? sinTc = r.SinTipoCambio > 0
            ? $"{FormatoTarjeta.N(r.SinTipoCambio)} CFDI sin tipo de cambio: no se suman."
            : null;
        var tarjetas = new List<TarjetaResumen>
        {
            new("CFDI",
                [new CifraTarjeta(FormatoTarjeta.N(r.Total))],
                [
                    new DetalleTarjeta($"{FormatoTarjeta.N(r.Emitidos)} emitidos"),
                    new DetalleTarjeta($"{FormatoTarjeta.N(r.Recibidos)} recibidos"),
                ]),
            new("Totales MXN",
                [
                    new CifraTarjeta(FormatoTarjeta.Pesos(r.TotalEmitidasMxn), "emitidas"),
                    new CifraTarjeta(FormatoTarjeta.Pesos(r.TotalRecibidasMxn), "recibidas"),
                ],
                [new DetalleTarjeta("Ingresos menos notas de crédito")],
                sinTc),
        };

        // Subtotales por tipo de comprobante: I y E suman al subtotal general; N y P van aparte
        var subtotales = r.SubtotalesPorTipo ?? [];
        if (subtotales.Count > 0)
            tarjetas.Add(new("Subtotales MXN",
                [
                    new CifraTarjeta(FormatoTarjeta.Pesos(r.SubtotalEmitidasMxn), "emitidas"),
                    new CifraTarjeta(FormatoTarjeta.Pesos(r.SubtotalRecibidasMxn), "recibidas"),
                ],
                subtotales.Select(s => new DetalleTarjeta(
                    $"{s.Etiqueta}: {FormatoTarjeta.Pesos(s.Emitidas)} / {FormatoTarjeta.Pesos(s.Recibidas)}")).ToList(),
                r.SubtotalSinTipoCambio > 0
                    ? $"{FormatoTarjeta.N(r.SubtotalSinTipoCambio)} CFDI sin tipo de cambio: no se suman."
                    : null));

        // El porcentaje de carga es sobre los vigentes; cada liga abre los vigentes de ese estado
        var carga = new List<DetalleTarjeta>
        {
            new($"{FormatoTarjeta.N(r.Cargados)} cargados",
                url($"Estado={EstadoCfdi.CargadoDalriren}&Estatus={EstatusCfdiFiltro.Vigentes}")),
            new($"{FormatoTarjeta.N(r.Pendientes)} pendientes"),
        };
        if (r.ErrorDescarga > 0)
            carga.Add(new($"{FormatoTarjeta.N(r.ErrorDescarga)} con error al descargar",
                url($"Estado={EstadoCfdi.ErrorDescarga}&Estatus={EstatusCfdiFiltro.Vigentes}")));
        if (r.ErrorCarga > 0)
            carga.Add(new($"{FormatoTarjeta.N(r.ErrorCarga)} con error al subir al ADD",
                url($"Estado={EstadoCfdi.ErrorCargaDalriren}&Estatus={EstatusCfdiFiltro.Vigentes}")));
        tarjetas.Add(new("Carga al ADD",
            [new CifraTarjeta(r.PorcentajeCargado is { } p ? $"{p}%" : "N/A", "cargado")],
            carga));

        tarjetas.Add(new("Cancelados",
            [new CifraTarjeta(FormatoTarjeta.N(r.Cancelados))],
            r.Cancelados > 0
                ? [
                    new DetalleTarjeta(FormatoTarjeta.Pesos(r.MontoCanceladoMxn) + " MXN"),
                    new DetalleTarjeta("Ver cancelados", url($"Estatus={EstatusCfdiFiltro.Cancelados}")),
                ]
                : []));

        // IVA trasladado de los ingresos y egresos vigentes, por tasa: emitidas / recibidas
        var iva = r.Iva.Select(t => new DetalleTarjeta(
            $"{t.Etiqueta}: {FormatoTarjeta.Pesos(t.IvaEmitidas)} / {FormatoTarjeta.Pesos(t.IvaRecibidas)}")).ToList();
        iva.Add(new DetalleTarjeta("Ver IVA en flujo", urlIva));
        tarjetas.Add(new("IVA facturado",
            [
                new CifraTarjeta(FormatoTarjeta.Pesos(r.IvaTrasladado), "trasladado"),
                new CifraTarjeta(FormatoTarjeta.Pesos(r.IvaAcreditable), "acreditable"),
            ],
            iva));

        return tarjetas;
    }
}
