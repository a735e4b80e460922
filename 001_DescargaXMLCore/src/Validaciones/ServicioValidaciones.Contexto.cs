using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Validaciones;

public sealed partial class ServicioValidaciones
{
    /// <summary>
    /// Arma el contexto del ejercicio: los CFDI con fecha de flujo en el año, los que ellos citan
    /// y caen fuera, los que los citan a ellos desde cualquier periodo, los pagos de los REP
    /// vigentes que citan a esas facturas y los regímenes de la constancia. <c>null</c> si la
    /// empresa no existe o no tiene CFDI en el ejercicio.
    /// </summary>
    private async Task<ContextoValidacion?> ArmarContextoAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        var rfc = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct);
        if (rfc is null) return null;

        var inicio = new DateTime(ejercicio, 1, 1);
        var fin = inicio.AddYears(1);

        var delEjercicio = await Base(empresaId).FlujoDesde(inicio).FlujoAntesDe(fin)
            .Include(c => c.Relaciones)
            .AsSplitQuery()
            .ToListAsync(ct);
        if (delEjercicio.Count == 0) return null;

        var isr = await IsrRetenidoPorCfdiAsync(empresaId, inicio, fin, ct);
        var propios = delEjercicio.Select(c => Proyectar(c, rfc, isr)).ToList();
        var ids = delEjercicio.Select(c => c.Id).ToHashSet();
        var uuidsPropios = delEjercicio.Select(c => c.Uuid.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Lo que los CFDI del ejercicio citan (relación o pago) y no está en el ejercicio.
        var citados = delEjercicio
            .SelectMany(c => c.Relaciones.Select(r => r.UuidRelacionado.Trim()))
            .Where(u => u.Length > 0 && !uuidsPropios.Contains(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var relacionados = new List<CfdiDescargado>();
        foreach (var bloque in Bloques(citados))
            relacionados.AddRange(await Base(empresaId)
                .Where(c => bloque.Contains(c.Uuid))
                .Include(c => c.Relaciones)
                .AsSplitQuery()
                .ToListAsync(ct));

        // Los CFDI de cualquier periodo que citan a alguno del ejercicio.
        var quienes = new List<CfdiDescargado>();
        foreach (var bloque in Bloques(uuidsPropios))
            quienes.AddRange(await Base(empresaId)
                .Where(c => c.Relaciones.Any(r => r.Origen == OrigenRelacion.Relacionado && bloque.Contains(r.UuidRelacionado)))
                .Include(c => c.Relaciones)
                .AsSplitQuery()
                .ToListAsync(ct));

        // Los pagos de los REP vigentes que citan a las facturas del ejercicio o a las relacionadas.
        var facturas = uuidsPropios.Concat(relacionados.Select(c => c.Uuid.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var pagos = new List<PagoAplicado>();
        foreach (var bloque in Bloques(facturas))
            pagos.AddRange(await _db.CfdiRelaciones.AsNoTracking()
                .Where(r => r.Origen == OrigenRelacion.Pago && bloque.Contains(r.UuidRelacionado)
                    && r.Cfdi!.EmpresaId == empresaId && r.Cfdi.TipoComprobante == "P" && !r.Cfdi.EsCancelado
                    && r.Cfdi.Estado != EstadoCfdi.Conocido && r.Cfdi.Estado != EstadoCfdi.ErrorDescarga)
                .Select(r => new PagoAplicado(
                    r.CfdiDescargadoId, r.Cfdi!.Uuid, r.UuidRelacionado, r.NumParcialidad, r.ImportePagado,
                    r.MonedaDocumento, r.SaldoAnterior, r.SaldoInsoluto, r.FechaPago, r.Cfdi.Fecha, r.Cfdi.PagoMontoMxn))
                .ToListAsync(ct));
        pagos = pagos
            .Select(p => p with { UuidFactura = p.UuidFactura.Trim() })
            .DistinctBy(p => (p.RepId, p.UuidFactura.ToUpperInvariant(), p.NumParcialidad, p.ImportePagado))
            .ToList();

        var regimenes = await RegimenesAsync(empresaId, ct);

        return new ContextoValidacion(
            propios,
            relacionados.Where(c => !ids.Contains(c.Id)).DistinctBy(c => c.Id).Select(c => Proyectar(c, rfc)).ToList(),
            pagos,
            regimenes!,
            quienes.Where(c => !ids.Contains(c.Id)).DistinctBy(c => c.Id).Select(c => Proyectar(c, rfc)).ToList());
    }

    /// <summary>
    /// Cada UUID en mayúsculas y en minúsculas (la comparación en la base distingue mayúsculas en
    /// algunos proveedores, y los UUID se guardan en una u otra forma), en bloques que no pasan del
    /// límite de parámetros.
    /// </summary>
    private static IEnumerable<List<string>> Bloques(IEnumerable<string> uuids)
        => uuids.SelectMany(u => new[] { u, u.ToUpperInvariant(), u.ToLowerInvariant() })
            .Distinct(StringComparer.Ordinal)
            .Chunk(TamanoBloque)
            .Select(b => b.ToList());
}
