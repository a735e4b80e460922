using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

public sealed class ReporteEstadoCuentaFacturas
{
    private readonly AppDbContext _db;

    public ReporteEstadoCuentaFacturas(AppDbContext db) { _db = db; }

    /// <summary>
    /// Carga los CFDIs de ingreso/pago/egreso de las empresas y delega en la
    /// calculadora pura. Se cargan TODOS los fiscales (sin filtrar por
    /// periodo): el filtro de fechas vive en la lente.
    /// </summary>
    public async Task<ResultadoEstadoCuentaFacturas> GenerarAsync(
        FiltroEstadoCuentaFacturas f, CancellationToken ct)
    {
        var consulta = _db.Cfdis.AsNoTracking()
            .AsSplitQuery()
            .Include(c => c.Empresa)
            .Include(c => c.Relaciones);

        var cfdis = await FiltroEmpresas.PorEmpresas(consulta, f.EmpresaIds)
            .Where(c => c.TipoComprobante == "I" || c.TipoComprobante == "P"
                     || c.TipoComprobante == "E")
            .ToListAsync(ct);

        return Calcular(cfdis, f);
    }

    /// <summary>
    /// Arma las secciones de clientes y proveedores. En cada una acota las
    /// facturas a las emitidas desde la fecha inicial y recalcula los
    /// totales por moneda de lo que queda.
    /// </summary>
    public static ResultadoEstadoCuentaFacturas Calcular(
        IReadOnlyList<CfdiDescargado> cfdis, FiltroEstadoCuentaFacturas f)
    {
        return new ResultadoEstadoCuentaFacturas(
            Seccion(cfdis, f, LadoEstadoCuenta.Clientes),
            Seccion(cfdis, f, LadoEstadoCuenta.Proveedores));
    }

    private static SeccionEstadoCuenta Seccion(
        IReadOnlyList<CfdiDescargado> cfdis,
        FiltroEstadoCuentaFacturas f,
        LadoEstadoCuenta lado)
    {
        // El corte de saldo es la fecha final del filtro.
        var p = new ParametrosEstadoCuenta(
            f.EmpresaIds, lado, f.Hasta.Date, f.Contrapartes,
            f.SoloConSaldo, f.ConsiderarNotas);
        var r = CalculadoraEstadoCuenta.Calcular(cfdis, p);

        // Desde is applied only after the calculation, so every loaded CFDI still counts toward
        // the balances; it only trims which invoices are listed.
        var facturas = r.Facturas
            .Where(x => x.Fecha.Date >= f.Desde.Date)
            .OrderBy(x => x.Fecha)
            .ThenBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Totals are rebuilt from the trimmed list so each currency row matches the invoices
        // shown, not the calculator's untrimmed result.
        var totales = facturas
            .GroupBy(x => x.Moneda)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TotalPorMoneda(
                g.Key, g.Count(), g.Sum(x => x.Total), g.Sum(x => x.Saldo)))
            .ToList();

        return new SeccionEstadoCuenta(facturas, totales)
        {
            PagosOtrosPeriodos = CalculadoraPagosOtrosPeriodos.Calcular(cfdis, f, lado)
        };
    }
}
