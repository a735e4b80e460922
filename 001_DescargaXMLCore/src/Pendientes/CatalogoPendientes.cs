using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>Quién es el usuario para los pendientes: su rol y las personas de su equipo.</summary>
public static class CatalogoPendientes
{
    /// <summary>
    /// El rol del usuario y los Id de su equipo (solo un supervisor tiene equipo; él no se cuenta).
    /// null si el usuario no existe o está inactivo.
    /// </summary>
    public static async Task<(RolUsuario Rol, HashSet<int> Equipo)?> ResolverAsync(
        AppDbContext db, int usuarioId, CancellationToken ct)
    {
        var u = await db.Usuarios.AsNoTracking()
            .Where(x => x.Id == usuarioId && x.Activo)
            .Select(x => new { x.Rol })
            .FirstOrDefaultAsync(ct);
        if (u is null) return null;

        var equipo = await ReglaVisibilidad.PersonasAsync(db, usuarioId, u.Rol, ct);
        equipo.Remove(usuarioId);
        return (u.Rol, equipo);
    }
}
