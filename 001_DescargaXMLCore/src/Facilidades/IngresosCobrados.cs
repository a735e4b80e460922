using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Facilidades
{
    /// <summary>Ingresos cobrados de un ejercicio, mes por mes, en moneda nacional.</summary>
    public sealed record IngresosEjercicio(
        int Ejercicio,
        IReadOnlyList<decimal> Meses,
        int CfdiConsiderados,
        int SinCalcular)
    {
        /// <summary>Suma de los doce meses.</summary>
        public decimal Total => Meses.Sum();
    }

    /// <summary>Cálculo del ingreso cobrado mensual para vigilar los topes de las facilidades.</summary>
    public class IngresosCobrados
    {
        readonly AppDbContext _db;

        /// <summary>El cálculo corre dentro de una petición; no se crea sin contexto de BD.</summary>
        public IngresosCobrados(AppDbContext db) => _db = db;

        /// <summary>
        /// Los comprobantes que no se pueden convertir a pesos se cuentan en SinCalcular y
        /// quedan fuera de la suma.
        /// </summary>
        public async Task<IngresosEjercicio> CalcularAsync(
            int empresaId, string rfcEmpresa, int ejercicio, CancellationToken ct)
        {
            var desde = new DateTime(ejercicio, 1, 1);
            var hasta = new DateTime(ejercicio, 12, 31);

            // PorPeriodoFlujo() y FechaFlujo() ubican notas de crédito y pagos en el mes del
            // cobro, no en el de emisión.
            var cfdis = await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresaId && c.RfcEmisor == rfcEmpresa)
                .PorPeriodoFlujo(desde, hasta)
                .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
                .Where(c => !c.EsCancelado)
                .Where(c => c.TipoComprobante == "P"
                    || ((c.TipoComprobante == "I" || c.TipoComprobante == "E")
                        && (c.MetodoPago == null || c.MetodoPago != "PPD")))
                // Solo las columnas que el cálculo toca.
                .Select(c => new CfdiDescargado
                {
                    Fecha = c.Fecha,
                    FechaPago = c.FechaPago,
                    TipoComprobante = c.TipoComprobante,
                    Total = c.Total,
                    ImpuestosTrasladados = c.ImpuestosTrasladados,
                    ImpuestosRetenidos = c.ImpuestosRetenidos,
                    Moneda = c.Moneda,
                    TipoCambio = c.TipoCambio,
                    PagoSubtotalMxn = c.PagoSubtotalMxn,
                })
                .ToListAsync(ct);

            // Index 0 is January. Month alone picks the slot, so FechaFlujo must fall in the same
            // year that PorPeriodoFlujo filtered on. Otherwise another year's amount would land in
            // this array.
            var meses = new decimal[12];
            var sinCalcular = 0;
            foreach (var c in cfdis)
            {
                var mxn = SinImpuestosMxn(c);
                // A CFDI that cannot be converted is counted in SinCalcular and still counts in
                // CfdiConsiderados through cfdis.Count. It only stays out of the sum.
                if (mxn is null) { sinCalcular++; continue; }
                var mes = c.FechaFlujo().Month - 1;
                // Credit notes subtract, so a month can end negative. For example, an invoice for
                // 1,000 and a credit note for 200 in the same month leave 800.
                meses[mes] += c.TipoComprobante == "E" ? -mxn.Value : mxn.Value;
            }

            return new IngresosEjercicio(ejercicio, meses, cfdis.Count, sinCalcular);
        }

        /// <summary>Ingreso del ejercicio anterior y de cada mes del actual.</summary>
        public async Task<IngresosTope> ParaTopeAsync(
            int empresaId, string rfcEmpresa, int ejercicio, CancellationToken ct)
        {
            // The two years run one after the other because a single DbContext does not allow
            // concurrent operations. Running both queries at once over _db would throw.
            var anterior = await CalcularAsync(empresaId, rfcEmpresa, ejercicio - 1, ct);
            var actual = await CalcularAsync(empresaId, rfcEmpresa, ejercicio, ct);
            // Because CfdiConsiderados includes unconvertible CFDIs, a previous year whose only
            // CFDIs lack an exchange rate yields 0, not null.
            return new IngresosTope(anterior.CfdiConsiderados > 0 ? anterior.Total : null, actual.Meses);
        }

        /// <summary>
        /// El monto sin impuestos en pesos: los pagos traen su subtotal en pesos; los demás
        /// restan los trasladados y suman los retenidos. null si no se puede convertir a pesos.
        /// </summary>
        static decimal? SinImpuestosMxn(CfdiDescargado c)
        {
            if (c.TipoComprobante == "P")
                return c.PagoSubtotalMxn;

            // Missing tax amounts count as zero. For example, a Total of 1,160 with 160
            // transferred gives 1,000, and a Total of 1,060 with 160 transferred and 100 withheld
            // also gives 1,000.
            var total = c.Total - (c.ImpuestosTrasladados ?? 0) + (c.ImpuestosRetenidos ?? 0);
            return ConversionMoneda.AMxn(total, c.Moneda, c.TipoCambio);
        }
    }
}
