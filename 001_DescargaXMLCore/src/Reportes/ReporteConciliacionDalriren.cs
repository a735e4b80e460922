using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>Detalle por CFDI de las filas en error de carga: para reintentar o corregir dato maestro.</summary>
public sealed record DetalleErrorCarga(string Uuid, DateTime Fecha, string? UltimoError, int Intentos, int CfdiId = 0);

/// <summary>Conteo por estado y detalle de errores de una empresa en el reporte DALRIREN.</summary>
public sealed record ConciliacionPorEmpresa(int EmpresaId, string EmpresaRfc, IReadOnlyDictionary<EstadoCfdi, int> ConteoPorEstado, IReadOnlyList<DetalleErrorCarga> Errores);

/// <summary>
/// Qué pasó en cada CFDI que se intentó cargar al DALRIREN en el periodo, agrupado por
/// empresa: conteo por estado (Cargado, YaExiste, ErrorCargaDalriren, etc.) y detalle de
/// errores con su último mensaje. Se usa para reconciliar contra la póliza DALRIREN:
/// los YaExiste explican diferencias, los errores dan la pista de reintento.
/// </summary>
public sealed class ReporteConciliacionDalriren
{
    private readonly AppDbContext _db;
    public ReporteConciliacionDalriren(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<ConciliacionPorEmpresa>> GenerarAsync(FiltroReporte filtro, CancellationToken ct)
    {
        var cfdis = await SeleccionarAsync(filtro, ct);
        return Calcular(cfdis);
    }

    /// <summary>
    /// Los CFDI que entran al reporte, ordenados por RFC de la empresa, fecha y uuid.
    /// </summary>
    public async Task<IReadOnlyList<CfdiDescargado>> SeleccionarAsync(FiltroReporte filtro, CancellationToken ct)
    {
        var fechaFin = filtro.FechaFin.Date;
        // The upper bound is exclusive at midnight after FechaFin, so every time on the last day
        // counts. For example, FechaFin of the 31st at 15:00 gives a limit of the 1st at 00:00.
        var limite = fechaFin.AddDays(1);
        // Only companies with a non-empty GuidEmpresaDalriren enter. Split queries keep the two
        // Includes from multiplying rows.
        var cfdis = await FiltrosCfdi.PorEstatus(FiltrosCfdi.PorContrapartes(FiltrosCfdi.PorTiposComprobante(FiltrosCfdi.PorUsosCfdi(FiltrosCfdi.PorFormasPago(FiltrosCfdi.PorMetodoPago(FiltroEmpresas.PorEmpresas(
            _db.Cfdis.Include(c => c.Empresa).Include(c => c.Impuestos).Where(c => c.Fecha >= filtro.FechaInicio.Date && c.Fecha < limite)
            .Where(c => c.Empresa.GuidEmpresaDalriren != ""), filtro.EmpresaIds), filtro.MetodoPago), filtro.FormasPago), filtro.UsosCfdi), filtro.TiposComprobante), filtro.Contrapartes), filtro.Estatus)
        .AsSplitQuery().AsNoTracking()
        .ToListAsync(ct);

        return cfdis.OrderBy(c => c.Empresa.Rfc).ThenBy(c => c.Fecha).ThenBy(c => c.Uuid).ToList();
    }

    public static IReadOnlyList<ConciliacionPorEmpresa> Calcular(IReadOnlyList<CfdiDescargado> cfdis)
    {
        var resultado = new List<ConciliacionPorEmpresa>();
        // Empty input gives an empty list. Groups are keyed by EmpresaId, not by RFC.
        foreach (var grupo in cfdis.GroupBy(c => c.EmpresaId))
        {
            var lista = grupo.ToList();
            // Se reportan todos los estados, también los que no tienen CFDI.
            var conteo = Enum.GetValues<EstadoCfdi>().ToDictionary(e => e, e => lista.Count(c => c.Estado == e));
            // Errors keep the input order, which is fecha then uuid when the input comes from
            // SeleccionarAsync.
            var errores = lista.Where(c => c.Estado == EstadoCfdi.ErrorCargaDalriren)
                .Select(c => new DetalleErrorCarga(c.Uuid, c.Fecha, c.UltimoError, c.Intentos, c.Id))
                .ToList();
            // GroupBy never yields an empty group, so lista[0] always exists. All CFDI in the
            // group share the company.
            resultado.Add(new ConciliacionPorEmpresa(grupo.Key, lista[0].Empresa.Rfc, conteo, errores));
        }
        // Sorted again because Calcular is public and may receive unsorted input.
        return resultado.OrderBy(r => r.EmpresaRfc).ToList();
    }
}
