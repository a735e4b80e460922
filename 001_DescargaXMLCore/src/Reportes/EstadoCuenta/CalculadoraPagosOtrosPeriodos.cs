/*
 * Builds the "other periods payments" section by first indexing income CFDIs by company and
 * normalized UUID. It then walks the uncanceled payment CFDIs of the selected companies where the
 * company sits on the side given by lado and the counterparty matches the filter. Each payment's
 * relations dated within the range are grouped by date, payment form and exchange rate. Related
 * invoices dated inside the range are only counted, and the rest become rows. Rows are sorted by
 * counterparty RFC, date and UUID, and per-currency totals are computed last from the sorted rows.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>Calcula la hoja "Pagos otros periodos": pagos (Tipo P) del periodo cuyas facturas no son del periodo, emitidos/recibidos por la empresa, cuya contraparte coincide con el filtro.</summary>
public static class CalculadoraPagosOtrosPeriodos
{
    public static SeccionPagosOtrosPeriodos Calcular(IReadOnlyList<CfdiDescargado> cfdis, FiltroEstadoCuentaFacturas f, LadoEstadoCuenta lado)
    {
        var desde = f.Desde.Date;
        var hasta = f.Hasta.Date;

        // The key includes the company, so the same UUID downloaded under two companies stays
        // separate; TryAdd keeps the first CFDI when a key repeats.
        var porUuid = new Dictionary<(int EmpresaId, string Uuid), CfdiDescargado>();
        foreach (var c in cfdis.Where(c => c.TipoComprobante == "I"))
            porUuid.TryAdd((c.EmpresaId, CalculadoraEstadoCuenta.Normalizar(c.Uuid)), c);

        var filas = new List<PagoOtroPeriodo>();
        foreach (var p in cfdis)
        {
            if (p.TipoComprobante != "P" || p.EsCancelado) continue;
            // An empty EmpresaIds list means no company filter is applied.
            if (f.EmpresaIds.Count > 0 && !f.EmpresaIds.Contains(p.EmpresaId)) continue;
            if (!EsDeLaEmpresa(p, lado)) continue;

            var contraparte = CalculadoraEstadoCuenta.ObtenerContraparte(p, lado);
            if (!f.Contrapartes.Coincide(contraparte)) continue;

            var relaciones = p.Relaciones
                .Where(r => r.Origen == OrigenRelacion.Pago)
                .Select(r => (Rel: r, Fecha: r.FechaPago ?? p.FechaFlujo()))
                .Where(x => x.Fecha.Date >= desde && x.Fecha.Date <= hasta);

            // Each group becomes one output row, so a payment with two payment dates yields two
            // rows.
            foreach (var grupo in relaciones.GroupBy(x => (x.Fecha, x.Rel.FormaPagoPago, x.Rel.TipoCambioPago)))
            {
                var facturas = new List<FacturaDePago>();
                var delPeriodo = 0;
                foreach (var (r, _) in grupo)
                {
                    porUuid.TryGetValue((p.EmpresaId, CalculadoraEstadoCuenta.Normalizar(r.UuidRelacionado)), out var factura);
                    // Facturas del periodo se excluyen de esta sección.
                    if (factura != null && factura.Fecha.Date >= desde && factura.Fecha.Date <= hasta) { delPeriodo++; continue; }
                    facturas.Add(Fila(r, factura));
                }
                // A group whose invoices all belong to the period is dropped rather than emitted
                // empty.
                if (facturas.Count == 0) continue;

                var monedas = facturas.Select(x => x.Moneda).Distinct().ToList();
                // Mixed currencies leave the row currency null, and the amount is then null too;
                // for example, MXN plus USD invoices give no total.
                var monedaDelPago = monedas.Count == 1 ? monedas[0] : null;
                var conImporte = facturas.Where(x => x.Importe.HasValue).ToList();
                var importePago = monedaDelPago != null && conImporte.Count > 0 ? conImporte.Sum(x => x.Importe!.Value) : (decimal?)null;

                filas.Add(new PagoOtroPeriodo(p.EmpresaId, (p.Empresa?.Rfc ?? "").Trim(), p.Id, p.Uuid, CalculadoraEstadoCuenta.SerieFolioDe(p),
                    grupo.Key.Fecha, contraparte, CalculadoraEstadoCuenta.ObtenerNombreContraparte(p, lado), grupo.Key.FormaPagoPago, monedaDelPago, importePago, delPeriodo, facturas));
            }
        }

        IReadOnlyList<PagoOtroPeriodo> filasOrdenadas = filas
            .OrderBy(x => x.RfcContraparte, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.FechaPago).ThenBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new SeccionPagosOtrosPeriodos(filasOrdenadas, Totales(filasOrdenadas));
    }

    private static bool EsDeLaEmpresa(CfdiDescargado c, LadoEstadoCuenta lado) =>
        lado == LadoEstadoCuenta.Clientes
            ? CalculadoraEstadoCuenta.Igual(c.RfcEmisor, c.Empresa?.Rfc)
            : CalculadoraEstadoCuenta.Igual(c.RfcReceptor, c.Empresa?.Rfc);

    private static FacturaDePago Fila(CfdiRelacion r, CfdiDescargado? factura)
    {
        // The amount falls back to previous balance minus outstanding balance (for example, 1000 -
        // 400 = 600) and stays null if either balance is missing.
        var importe = r.ImportePagado ?? (r.SaldoAnterior is { } sa && r.SaldoInsoluto is { } si ? sa - si : (decimal?)null);

        var motivos = new List<string>();
        // At most one invoice-status reason is recorded, checked in this order; "sin importe" can
        // be added alongside it.
        if (factura == null) motivos.Add("factura no descargada");
        else if (factura.EsCancelado) motivos.Add("factura cancelada");
        else if (CalculadoraEstadoCuenta.EsPagadaDeOrigen(factura)) motivos.Add("factura PUE");
        if (importe is null) motivos.Add("sin importe");

        return new FacturaDePago(
            factura?.Uuid ?? CalculadoraEstadoCuenta.Normalizar(r.UuidRelacionado),
            factura?.Id,
            factura == null ? null : CalculadoraEstadoCuenta.SerieFolioDe(factura),
            factura?.Fecha,
            motivos.Count == 0 ? null : string.Join(", ", motivos),
            r.NumParcialidad,
            importe,
            string.IsNullOrWhiteSpace(r.MonedaDocumento) ? CalculadoraEstadoCuenta.MonedaODefault(factura?.Moneda) : CalculadoraEstadoCuenta.Normalizar(r.MonedaDocumento),
            r.SaldoAnterior,
            r.SaldoInsoluto);
    }

    /// <summary>
    /// Only invoices with an amount are summed, grouped case-insensitively by currency; the count
    /// is of distinct payment rows, so a row with two USD invoices counts once.
    /// </summary>
    private static IReadOnlyList<TotalPagosPorMoneda> Totales(IReadOnlyList<PagoOtroPeriodo> pagos) =>
        pagos.SelectMany(p => p.Facturas.Where(x => x.Importe is not null).Select(x => (Pago: p, Factura: x)))
            .GroupBy(x => x.Factura.Moneda, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TotalPagosPorMoneda(g.Key, g.Select(x => x.Pago).Distinct().Count(), g.Sum(x => x.Factura.Importe!.Value)))
            .ToList();
}
