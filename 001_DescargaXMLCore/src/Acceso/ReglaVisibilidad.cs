using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

/// <summary>Reglas de visibilidad de datos por usuario.</summary>
public static class ReglaVisibilidad
{
    /// <summary>Rol y personas visibles del usuario (él + su equipo si es Supervisor).</summary>
    public static async Task<(RolUsuario Rol, HashSet<int> Personas)?> CalcularAsync(AppDbContext db, int usuarioId, CancellationToken ct)
    {
        var u = await db.Usuarios.AsNoTracking()
            .Where(x => x.Id == usuarioId)
            .Select(x => new { x.Activo, x.Rol })
            .FirstOrDefaultAsync(ct);
        // Missing or inactive users get null rather than an empty set.
        if (u is null || !u.Activo) return null;
        return (u.Rol, await PersonasAsync(db, usuarioId, u.Rol, ct));
    }

    public static async Task<HashSet<int>> PersonasAsync(AppDbContext db, int usuarioId, RolUsuario rol, CancellationToken ct)
    {
        // Always includes the user, whatever the role.
        var personas = new HashSet<int> { usuarioId };
        if (rol != RolUsuario.Supervisor) return personas;

        // The int? cast makes a supervisor with no team yield null rather than id 0. Only the
        // first team found is used.
        var equipoId = await db.Equipos.AsNoTracking()
            .Where(q => q.SupervisorId == usuarioId)
            .Select(q => (int?)q.Id)
            .FirstOrDefaultAsync(ct);
        if (equipoId is { } id)
        {
            var miembros = await db.Usuarios.AsNoTracking()
                .Where(x => x.EquipoId == id)
                .Select(x => x.Id)
                .ToListAsync(ct);
            // The set drops duplicates, such as the supervisor also being a member.
            personas.UnionWith(miembros);
        }
        return personas;
    }
}
