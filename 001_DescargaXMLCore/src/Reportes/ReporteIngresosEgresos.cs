/*
 * Builds per-company monthly income and expense summaries from downloaded CFDIs. SeleccionarAsync
 * loads the filtered CFDIs with their taxes, attaches company data and sorts them. Calcular then
 * groups them by company, flow-date month and voucher type, and totals each group according to its
 * type and to whether the company is the issuer or the receiver. GenerarAsync chains the two.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

public sealed class ReporteIngresosEgresos(AppDbContext db)
{
    public async Task<IReadOnlyList<IngresoEgresoPorMes>> GenerarAsync(FiltroReporte filtro, CancellationToken ct)
        => Calcular(await SeleccionarAsync(filtro, ct));

    public async Task<IReadOnlyList<CfdiDescargado>> SeleccionarAsync(FiltroReporte filtro, CancellationToken ct)
    {
        var cfdis = await db.Cfdis.AsSplitQuery()
            .Include(c => c.Impuestos)
            .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
            .Where(c => c.TipoComprobante != "T")
            .PorPeriodoFlujo(filtro.FechaInicio, filtro.FechaFin)
            .PorEmpresas(filtro.EmpresaIds)
            .PorMetodoPago(filtro.MetodoPago)
            .PorFormasPago(filtro.FormasPago)
            .PorUsosCfdi(filtro.UsosCfdi)
            .PorTiposComprobante(filtro.TiposComprobante)
            .PorContrapartes(filtro.Contrapartes)
            .PorEstatus(filtro.Estatus)
            .AsNoTracking()
            .ToListAsync(ct);
        // The ordering below and Calcular both read c.Empresa.Rfc, so this call must come before
        // them.
        await EmpresasLigeras.AsignarAsync(db, cfdis, ct);

        return cfdis.OrderBy(c => c.Empresa.Rfc).ThenBy(c => c.FechaFlujo()).ThenBy(c => c.Uuid).ToList();
    }

    public static IReadOnlyList<IngresoEgresoPorMes> Calcular(IReadOnlyList<CfdiDescargado> cfdis, bool conImpuestos = true)
    {
        // Returns null when a CFDI has no MXN conversion; conImpuestos chooses the total with or
        // without taxes.
        decimal? ImporteMxn(CfdiDescargado c) => conImpuestos ? ImportesMxn.TotalMxn(c) : ImportesMxn.TotalSinImpuestosMxn(c);
        var resultado = new List<IngresoEgresoPorMes>();

        foreach (var g in cfdis.GroupBy(c => new { c.EmpresaId, Year = c.FechaFlujo().Year, Month = c.FechaFlujo().Month,
            TipoComprobante = c.TipoComprobante is "I" or "E" ? "I/E" : c.TipoComprobante }))
        {
            decimal ingresos = 0m, egresos = 0m, percep = 0m, ded = 0m,
                    pagosRec = 0m, pagosHec = 0m, ncEmit = 0m, ncRec = 0m;
            var sinTc = 0;
            var empresaRfc = g.First().Empresa.Rfc;
            foreach (var c in g)
            {
                // A CFDI where the company is neither issuer nor receiver adds to no amount.
                var emisoraEmpresa = string.Equals(c.RfcEmisor, c.Empresa.Rfc, StringComparison.OrdinalIgnoreCase);
                var receptoraEmpresa = string.Equals(c.RfcReceptor, c.Empresa.Rfc, StringComparison.OrdinalIgnoreCase);

                switch (c.TipoComprobante)
                {
                    case "N":
                        if (!emisoraEmpresa) continue;
                        // Other payments count as perceptions, so 10000 + 500 with 2000 deducted
                        // gives a net of 8500.
                        percep += (c.NominaPercepciones ?? 0m) + (c.NominaOtrosPagos ?? 0m);
                        ded += c.NominaDeducciones ?? 0m;
                        continue;
                    case "P":
                        // A payment complement issued by the company means money received.
                        if (emisoraEmpresa) pagosRec += c.PagoMontoMxn ?? 0m;
                        else if (receptoraEmpresa) pagosHec += c.PagoMontoMxn ?? 0m;
                        continue;
                    case "E":
                        // Unconvertible credit notes are counted in SinTipoCambio and skipped.
                        if (ImporteMxn(c) is not { } ncM) { sinTc++; continue; }
                        if (emisoraEmpresa) ncEmit += ncM;
                        else if (receptoraEmpresa) ncRec += ncM;
                        continue;
                    default:
                        if (ImporteMxn(c) is not { } m) { sinTc++; continue; }
                        if (emisoraEmpresa) ingresos += m;
                        else if (receptoraEmpresa) egresos += m;
                        continue;
                }
            }
            resultado.Add(new IngresoEgresoPorMes(g.Key.EmpresaId, empresaRfc, g.Key.Year, g.Key.Month, g.Key.TipoComprobante,
                ingresos, egresos, percep, ded, percep - ded, pagosRec, pagosHec, sinTc, ncEmit, ncRec));
        }
        return resultado.OrderBy(f => f.EmpresaRfc).ThenBy(f => f.Anio).ThenBy(f => f.Mes).ThenBy(f => f.TipoComprobante).ToList();
    }
}
