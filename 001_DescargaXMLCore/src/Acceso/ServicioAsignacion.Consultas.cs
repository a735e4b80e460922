using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

public sealed partial class ServicioAsignacion
{
    /// <summary>
    /// Empresas que ve quien consulta, con su responsable, sus apoyos y el equipo del responsable.
    /// Filtros: solo las que no tienen responsable; las que atiende una persona (como responsable
    /// o apoyo); las que atiende alguien de un equipo.
    /// </summary>
    public async Task<IReadOnlyList<FilaAsignacion>> ListarAsync(AccesoEmpresas acceso, bool soloSinResponsable,
        int? filtroUsuario, int? filtroEquipo, CancellationToken ct)
    {
        var permitidas = (await acceso.PermitidasAsync(ct)).ToList();
        var consulta = _db.Empresas.AsNoTracking().Where(e => permitidas.Contains(e.Id));
        if (soloSinResponsable)
            consulta = consulta.Where(e => e.ResponsableId == null);
        if (filtroUsuario is int u)
            consulta = consulta.Where(e => e.ResponsableId == u || e.Apoyos.Any(a => a.UsuarioId == u));
        if (filtroEquipo is int q)
        {
            var personas = await _db.Usuarios.AsNoTracking().Where(x => x.EquipoId == q).Select(x => x.Id)
                .Concat(_db.Equipos.AsNoTracking().Where(x => x.Id == q).Select(x => x.SupervisorId))
                .ToListAsync(ct);
            consulta = consulta.Where(e => (e.ResponsableId != null && personas.Contains(e.ResponsableId.Value))
                                           || e.Apoyos.Any(a => personas.Contains(a.UsuarioId)));
        }

        var empresas = await consulta
            .OrderBy(e => e.RazonSocial).ThenBy(e => e.Rfc)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial, e.Activa, e.ResponsableId, Apoyos = e.Apoyos.Select(a => a.UsuarioId).ToList() })
            .ToListAsync(ct);

        var usuarios = await _db.Usuarios.AsNoTracking()
            .Select(x => new { x.Id, x.NombreUsuario, x.Nombre, x.Apellidos, x.EquipoId })
            .ToDictionaryAsync(x => x.Id, ct);
        var equipos = await _db.Equipos.AsNoTracking()
            .Select(x => new { x.Id, x.Nombre, x.SupervisorId })
            .ToListAsync(ct);

        string Nombre(int id) => usuarios.TryGetValue(id, out var x) ? Usuario.Mostrar(x.NombreUsuario, x.Nombre, x.Apellidos) : $"#{id}";
        // The responsible's own team, or else the team they supervise.
        string EquipoDe(int? id)
        {
            if (id is not int r) return "";
            var propio = usuarios.TryGetValue(r, out var x) ? x.EquipoId : null;
            return equipos.FirstOrDefault(t => t.Id == propio)?.Nombre
                   ?? equipos.FirstOrDefault(t => t.SupervisorId == r)?.Nombre ?? "";
        }

        return empresas.Select(e => new FilaAsignacion(
            e.Id, e.Rfc, e.RazonSocial, e.Activa, e.ResponsableId,
            e.ResponsableId is int r ? Nombre(r) : null,
            e.Apoyos.Select(a => (a, Nombre(a))).OrderBy(a => a.Item2, StringComparer.CurrentCultureIgnoreCase).ToList(),
            EquipoDe(e.ResponsableId))).ToList();
    }

    /// <summary>
    /// Personas que quien guarda puede nombrar responsable o apoyo: todos los usuarios activos si
    /// administra la licencia; si no, él y su equipo.
    /// </summary>
    public async Task<IReadOnlyList<OpcionUsuario>> ElegiblesAsync(AccesoEmpresas acceso, CancellationToken ct)
    {
        var usuarios = _db.Usuarios.AsNoTracking().Where(u => u.Activo);
        if (!await acceso.EsAdministradorAsync(ct))
        {
            if (acceso.UsuarioId is not int yo) return [];
            var equipo = await ReglaVisibilidad.PersonasAsync(_db, yo, RolUsuario.Supervisor, ct);
            usuarios = usuarios.Where(u => equipo.Contains(u.Id));
        }

        var filas = await usuarios.Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos }).ToListAsync(ct);
        return filas.Select(u => new OpcionUsuario(u.Id, Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos)))
            .OrderBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase).ThenBy(o => o.Id)
            .ToList();
    }

    /// <summary>Deja en la empresa el responsable y exactamente los apoyos indicados; lo guarda quien llama.</summary>
    private Task AplicarAsync(AccesoEmpresas acceso, Empresa empresa, int? responsableId, HashSet<int> apoyos, CancellationToken ct)
    {
        empresa.ResponsableId = responsableId;
        foreach (var quitado in empresa.Apoyos.Where(a => !apoyos.Contains(a.UsuarioId)).ToList())
        {
            empresa.Apoyos.Remove(quitado);
            _db.EmpresasApoyo.Remove(quitado);
        }
        foreach (var usuarioId in apoyos.Where(u => empresa.Apoyos.All(a => a.UsuarioId != u)).ToList())
        {
            var nuevo = new EmpresaApoyo { EmpresaId = empresa.Id, UsuarioId = usuarioId };
            empresa.Apoyos.Add(nuevo);
            _db.EmpresasApoyo.Add(nuevo);
        }
        return Task.CompletedTask;
    }
}
