using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

public sealed class ReporteEstadoCuenta
{
    private readonly AppDbContext _db;
    public ReporteEstadoCuenta(AppDbContext db) { _db = db; }

    /// <summary>
    /// Carga los CFDIs de ingreso/pago/egreso de las empresas y delega en el
    /// cálculo puro. <b>No</b> filtra por periodo: se consideran todos los fiscales.
    /// </summary>
    public async Task<ResultadoEstadoCuenta> GenerarAsync(
        ParametrosEstadoCuenta p, CancellationToken ct)
    {
        // No tracking: the entities are only read and passed to a pure calculation.
        var consulta = _db.Cfdis.AsNoTracking()
            .AsSplitQuery()  // Empresa/Relaciones como consultas separadas:
                             // evita la explosión cartesiana del include 1:N.
            .Include(c => c.Empresa)
            .Include(c => c.Relaciones);

        // Only types I, P and E are loaded, with no date filter, so the calculator sees payments
        // and egresos from every period.
        var cfdis = await FiltroEmpresas.PorEmpresas(consulta, p.EmpresaIds)
            .Where(c => c.TipoComprobante == "I" || c.TipoComprobante == "P" || c.TipoComprobante == "E")
            .ToListAsync(ct);

        return CalculadoraEstadoCuenta.Calcular(cfdis, p);
    }
}
