/*
 * Works out which companies a user may see. CalcularAsync reads the user's active flag and role,
 * then asks EmpresasAsync for company ids. An Administrador gets every company. Any other role
 * gets only the companies whose responsible or support user is in the set built by PersonasAsync.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

/// <summary>Reglas de visibilidad de datos por usuario.</summary>
public static class ReglaVisibilidad
{
    /// <summary>
    /// Rol y empresas visibles del usuario: todas si es Administrador; si no, las que atienden,
    /// como responsable o apoyo, él y su equipo si es Supervisor.
    /// </summary>
    public static async Task<(RolUsuario Rol, HashSet<int> Empresas)?> CalcularAsync(AppDbContext db, int usuarioId, CancellationToken ct)
    {
        var u = await db.Usuarios.AsNoTracking()
            .Where(x => x.Id == usuarioId)
            .Select(x => new { x.Activo, x.Rol })
            .FirstOrDefaultAsync(ct);
        // A null result means a missing or inactive user, which callers can tell apart from an
        // empty set of companies.
        if (u is null || !u.Activo) return null;
        return (u.Rol, await EmpresasAsync(db, usuarioId, u.Rol, ct));
    }

    private static async Task<HashSet<int>> EmpresasAsync(AppDbContext db, int usuarioId, RolUsuario rol, CancellationToken ct)
    {
        if (rol == RolUsuario.Administrador)
            return (await db.Empresas.AsNoTracking().Select(e => e.Id).ToListAsync(ct)).ToHashSet();
        // For example, supervisor 5 with team members 7 and 8 gives {5,7,8}. A company matches if
        // its ResponsableId or any support's UsuarioId is in that set.
        var personas = (await PersonasAsync(db, usuarioId, rol, ct)).ToList();
        return (await db.Empresas.AsNoTracking()
            .Where(e => (e.ResponsableId != null && personas.Contains(e.ResponsableId.Value))
                        || e.Apoyos.Any(a => personas.Contains(a.UsuarioId)))
            .Select(e => e.Id)
            .ToListAsync(ct)).ToHashSet();
    }

    public static async Task<HashSet<int>> PersonasAsync(AppDbContext db, int usuarioId, RolUsuario rol, CancellationToken ct)
    {
        var personas = new HashSet<int> { usuarioId };
        // Every role except Supervisor, including Administrador when called directly, yields just
        // the user.
        if (rol != RolUsuario.Supervisor) return personas;

        var equipoId = await db.Equipos.AsNoTracking()
            .Where(q => q.SupervisorId == usuarioId)
            .Select(q => (int?)q.Id)
            .FirstOrDefaultAsync(ct);
        // With no team found, only the supervisor remains. UnionWith ignores members already in
        // the set.
        if (equipoId is { } id)
        {
            var miembros = await db.Usuarios.AsNoTracking()
                .Where(x => x.EquipoId == id)
                .Select(x => x.Id)
                .ToListAsync(ct);
            personas.UnionWith(miembros);
        }
        return personas;
    }
}
