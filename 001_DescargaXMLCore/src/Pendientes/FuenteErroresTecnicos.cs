using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Pendientes técnicos. Los CFDI cuya carga al ADD falló (Estado = 4) o con error de descarga (Estado = 3) se
/// sustituyen por un solo registro cada uno con el conjunto completo y un enlace que los lista, para no inundar
/// la bandeja con uno por CFDI. Las solicitudes de descarga al SAT con error o que nunca terminaron se muestran
/// en agregado, en una ventana de <see cref="DiasLotes"/> días.
/// </summary>
public sealed class FuenteErroresTecnicos : IFuentePendientes
{
    public const int DiasLotes = 30;

    private readonly AppDbContext _db;

    public FuenteErroresTecnicos(AppDbContext db)
    {
        _db = db;
    }

    public FuentePendientes Fuente => FuentePendientes.ErroresTecnicos;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        List<PendienteDetectado> pendientes = [];

        // Grouping by state yields at most one item per failing state, carrying its count, instead
        // of one item per CFDI.
        var conflictos = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && (c.Estado == EstadoCfdi.ErrorDescarga || c.Estado == EstadoCfdi.ErrorCargaDalriren))
            .GroupBy(c => c.Estado)
            .Select(g => new { Estado = g.Key, Cantidad = g.Count() })
            .ToListAsync(ct);

        // Sorting by state keeps the item order the same on every run.
        foreach (var g in conflictos.OrderBy(x => x.Estado))
        {
            (string referencia, string texto) = g.Estado == EstadoCfdi.ErrorDescarga
                ? ("ErrorDescarga", $"{g.Cantidad} CFDI con error de descarga")
                : ("ErrorCargaDalriren", $"{g.Cantidad} CFDI no se cargaron al ADD");

            string url = $"/Cfdis?Filtrado=true&EmpresaIds={empresa.Id}&Estado={g.Estado}&Estatus=Todos";
            pendientes.Add(new PendienteDetectado(TipoPendiente.ErrorTecnico, referencia, null, null, SeveridadPendiente.Media, texto, url));
        }

        // The window starts at midnight 30 days back. For example, 2025-03-31 gives 2025-03-01
        // 00:00, and lots created at exactly that instant still count.
        DateTime limite = hoyMexico.AddDays(-DiasLotes).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        int lotesErroneos = await _db.Lotes.AsNoTracking()
            .CountAsync(l => l.EmpresaId == empresa.Id
                             && (l.Estado == EstadoLote.Error || l.Estado == EstadoLote.SinRespuestaSat)
                             && l.CreadoUtc >= limite, ct);

        // When there are no failed lots, no item is added.
        if (lotesErroneos > 0)
        {
            pendientes.Add(new PendienteDetectado(
                TipoPendiente.ErrorTecnico,
                "Lotes",
                null, null,
                SeveridadPendiente.Baja,
                $"{lotesErroneos} solicitudes de descarga al SAT con error o sin respuesta en los últimos {DiasLotes} días",
                "/DescargasSat/Index"));
        }

        return pendientes;
    }
}
