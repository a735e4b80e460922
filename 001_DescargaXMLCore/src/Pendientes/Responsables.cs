using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>Quién hace una acción sobre los pendientes; las fijas (recibos, constancias) y los servicios en segundo plano no llevan ninguno.</summary>
public sealed record UsuarioAccion(int? Id, string? Nombre);

/// <summary>Resultado de una acción sobre los pendientes, con el mensaje para quien la pidió.</summary>
public sealed record ResultadoAccion(bool Ok, string Mensaje);

/// <summary>El responsable de los pendientes como decisión: cambiarlo deja rastro (la actividad tipo «Reasignado»).</summary>
public static class ResponsablesPendientes
{
    public const string SinResponsable = "sin responsable";

    /// <summary>Un pendiente todavía en seguimiento: no se ha cerrado.</summary>
    public static bool EnSeguimiento(EstadoPendiente estado) => estado != EstadoPendiente.Cerrado;

    /// <summary>
    /// Example: ("#5", "sin responsable", "  urgente ") gives "Reasignado de #5 a sin responsable.
    /// urgente".
    /// </summary>
    public static string Texto(string de, string a, string? nota)
        => $"Reasignado de {de} a {a}.{(string.IsNullOrWhiteSpace(nota) ? "" : " " + nota.Trim())}";

    public static async Task<Dictionary<int, string>> NombresAsync(AppDbContext db, IEnumerable<int?> ids, CancellationToken ct)
    {
        var buscados = ids.Where(i => i.HasValue).Select(i => i.Value).ToList();
        var usuarios = await db.Usuarios.AsNoTracking().Where(u => buscados.Contains(u.Id)).Select(u => new { u.Id, u.Nombre, u.Apellidos, u.NombreUsuario }).ToListAsync(ct);
        return usuarios.ToDictionary(u => u.Id, u => Dominio.Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos));
    }

    /// <summary>Lleva los pendientes al responsable indicado (o a nadie con <paramref name="nuevo"/> nulo). No guarda: lo hace el llamador,
    /// que casi siempre está a punto de guardar el cambio de estado. Devuelve cuántos cambiaron.</summary>
    public static async Task<int> AplicarAsync(AppDbContext db, IReadOnlyList<PendienteCliente> filas, int? nuevo, UsuarioAccion? quien, string? nota, DateTime ahoraUtc, CancellationToken ct)
    {
        // Rows already with the target owner (including null to null) are skipped, so they get no
        // "Reasignado" entry.
        var cambian = filas.Where(p => p.ResponsableId != nuevo).ToList();
        if (cambian.Count == 0) return 0;
        // The new owner is appended so both names come from one query; null ids are dropped in
        // NombresAsync.
        var nombres = await NombresAsync(db, cambian.Select(p => p.ResponsableId).Append(nuevo), ct);
        // Null means nobody; an id with no matching user shows as "#id", e.g. "#5".
        string Nombre(int? id) => id == null ? SinResponsable : nombres.GetValueOrDefault(id.Value) ?? $"#{id}";
        foreach (var p in cambian)
        {
            // The activity is built before ResponsableId is overwritten, because its text reads
            // the old owner; swapping the order would log "from X to X".
            p.Actividades.Add(new ActividadPendiente
            {
                FechaUtc = ahoraUtc, UsuarioId = quien?.Id, NombreUsuario = quien == null ? null : TextoPendiente.Recortar(quien.Nombre, 100),
                Tipo = TipoActividadPendiente.Reasignado,
                Texto = TextoPendiente.Recortar(Texto(Nombre(p.ResponsableId), Nombre(nuevo), nota), 2000)
            });
            p.ResponsableId = nuevo;
        }
        return cambian.Count;
    }

    /// <summary>Cuando se cambia el responsable de una empresa, los pendientes siguen su caso, pero solo mientras están en seguimiento y
    /// siguen con quien los dejó o sin nadie: si alguien más los atendía a mano se respeta su criterio.
    /// No guarda: lo hace el llamador.</summary>
    public static async Task<int> AlCambiarResponsableEmpresaAsync(AppDbContext db, int empresaId, int? anterior, int? nuevo, UsuarioAccion? quien, DateTime ahoraUtc, CancellationToken ct)
    {
        // Same old and new owner, including both null, changes nothing and queries nothing.
        if (anterior == nuevo) return 0;
        // Closed items and items held by a third person are left out.
        var filas = await db.Pendientes.Where(p => p.EmpresaId == empresaId && p.Estado != EstadoPendiente.Cerrado
            && (p.ResponsableId == null || p.ResponsableId == anterior)).ToListAsync(ct);
        return await AplicarAsync(db, filas, nuevo, quien, null, ahoraUtc, ct);
    }

    /// <summary>Da el responsable de la empresa a sus pendientes en seguimiento que no tienen ninguno. Guarda solo. Devuelve cuántos cambiaron.</summary>
    public static async Task<int> CompletarAsync(AppDbContext db, int empresaId, DateTime ahoraUtc, CancellationToken ct)
    {
        var responsable = await db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.ResponsableId).FirstOrDefaultAsync(ct);
        // A missing company and a company without an owner both yield null here, so nothing is
        // assigned or saved.
        if (responsable == null) return 0;
        var filas = await db.Pendientes.Where(p => p.EmpresaId == empresaId && p.Estado != EstadoPendiente.Cerrado
            && p.ResponsableId == null).ToListAsync(ct);
        var n = await AplicarAsync(db, filas, responsable, null, null, ahoraUtc, ct);
        // SaveChanges runs only when at least one row changed.
        if (n > 0) await db.SaveChangesAsync(ct);
        return n;
    }
}
