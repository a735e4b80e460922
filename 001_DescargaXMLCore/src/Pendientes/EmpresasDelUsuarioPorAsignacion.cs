using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Implementación normal: las empresas del usuario se calculan en el momento, así que un cambio
/// de asignación se refleja en el siguiente cálculo sin limpiar nada.
/// </summary>
public sealed class EmpresasDelUsuarioPorAsignacion : IEmpresasDelUsuario
{
    private readonly AppDbContext _db;

    public EmpresasDelUsuarioPorAsignacion(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<int>> IdsAsync(int? usuarioId, CancellationToken ct)
    {
        // A null user means the whole installation: every active company, with no access rules
        // applied.
        if (usuarioId is null)
            return await _db.Empresas.AsNoTracking().Where(e => e.Activa).OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

        var empresas = await new AccesoEmpresas(_db, usuarioId).EmpresasVisiblesAsync(ct);
        // Sorted by id so both branches return ids in the same ascending order.
        return empresas.Select(e => e.Id).OrderBy(x => x).ToList();
    }
}
