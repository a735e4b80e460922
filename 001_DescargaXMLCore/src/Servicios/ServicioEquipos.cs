using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Equipos del despacho. Un equipo tiene exactamente un supervisor
/// y unos miembros. El supervisor TAMBIEN está en la membresía, y SupervisorId
/// no admite null: por esta vía no hay forma de dejar un equipo sin supervisor.
/// </summary>
public sealed class ServicioEquipos
{
    // Mismos textos estables que ServicioUsuarios: se muestran en el modal.
    private const string ErrorNombre = "Escribe un nombre de equipo de 1 a 100 caracteres.";
    private const string ErrorRepetido = "Ya existe un equipo con ese nombre.";
    private const string ErrorNoExiste = "Ese equipo ya no existe.";
    private const string ErrorGuardar = "No se pudo guardar el cambio; intenta de nuevo.";

    private readonly AppDbContext _db;

    public ServicioEquipos(AppDbContext db) => _db = db;

    /// <summary>Listado completo de equipos con su supervisor y sus miembros.</summary>
    public async Task<IReadOnlyList<EquipoListado>> ListarAsync(CancellationToken ct)
    {
        var equipos = await _db.Equipos.AsNoTracking()
            .OrderBy(e => e.Nombre)
            .Select(e => new { e.Id, e.Nombre, e.SupervisorId })
            .ToListAsync(ct);

        // All users are loaded once and matched in memory for every team.
        var usuarios = await _db.Usuarios.AsNoTracking()
            .Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos, u.EquipoId })
            .ToListAsync(ct);

        return equipos
            .Select(e => new EquipoListado(
                e.Id,
                e.Nombre,
                e.SupervisorId,
                usuarios.Where(u => u.Id == e.SupervisorId).Select(u => u.NombreUsuario).FirstOrDefault() ?? "",
                usuarios.Where(u => u.EquipoId == e.Id)
                    .OrderBy(u => Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos))
                    .Select(u => (u.Id, Etiqueta: Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos)))
                    .ToList()))
            .ToList();
    }

    public async Task<ResultadoUsuario> CrearAsync(string nombre, int supervisorId, int actorId, CancellationToken ct)
    {
        // A null name becomes empty and fails the length check. The length is measured after
        // trimming.
        nombre = nombre?.Trim() ?? "";
        if (nombre.Length is < 1 or > 100)
            return ResultadoUsuario.Falla(ErrorNombre);
        if (await NombreRepetidoAsync(nombre, null, ct))
            return ResultadoUsuario.Falla(ErrorRepetido);

        var supervisor = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == supervisorId, ct);
        var motivo = await ValidarSupervisorAsync(supervisor, null, ct);
        if (motivo is not null) return ResultadoUsuario.Falla(motivo);

        // ValidarSupervisorAsync returns a message when the supervisor is null, so it is non-null
        // here.
        var equipo = new Equipo { Nombre = nombre, SupervisorId = supervisor!.Id };
        // El supervisor queda dentro de la membresía desde el alta.
        equipo.Miembros.Add(supervisor);
        _db.Equipos.Add(equipo);
        // The log entry is saved in the same SaveChanges as the team, so a failed save leaves no
        // success entry.
        Registrar(true, $"Equipo '{nombre}' creado por '{await NombreAsync(actorId, ct)}'.");

        // La unicidad la garantiza el índice ÚNICO, no el Any() de arriba: dos
        // altas con el mismo nombre a la vez pasan el Any() las dos. La falla de
        // BASE se registra con el CONTEXTO LIMPIO, y ante el índice único se
        // vuelve a comprobar el duplicado para dar el mensaje adecuado.
        try
        {
            await _db.SaveChangesAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateException ex)
        {
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                await RegistrarFallaBaseAsync(ex, "no se pudo crear el equipo", ct);
                return ResultadoUsuario.Falla(ErrorGuardar);
            }
            // Clearing drops the failed team and its log entry, so a later save on this context
            // does not resend them. The unique index may be on the name or on the supervisor, so
            // the name is checked first.
            _db.ChangeTracker.Clear();
            if (await NombreRepetidoAsync(nombre, null, ct))
                return ResultadoUsuario.Falla(ErrorRepetido);
            // If neither check finds a conflict, the name message is returned.
            var supervisaOtro = await SupervisaAsync(supervisorId, null, ct);
            return ResultadoUsuario.Falla(supervisaOtro is not null
                ? $"Ese usuario ya supervisa el equipo «{supervisaOtro.Nombre}»."
                : ErrorRepetido);
        }
    }

    public async Task<ResultadoUsuario> RenombrarAsync(int equipoId, string nombre, int actorId, CancellationToken ct)
    {
        var equipo = await _db.Equipos.FirstOrDefaultAsync(e => e.Id == equipoId, ct);
        if (equipo is null) return ResultadoUsuario.Falla(ErrorNoExiste);

        nombre = nombre?.Trim() ?? "";
        if (nombre.Length is < 1 or > 100)
            return ResultadoUsuario.Falla(ErrorNombre);
        // The team's own id is excluded, so changing only the letter case of its name is allowed.
        if (await NombreRepetidoAsync(nombre, equipoId, ct))
            return ResultadoUsuario.Falla(ErrorRepetido);

        var anterior = equipo.Nombre;
        equipo.Nombre = nombre;
        Registrar(true, $"Equipo '{anterior}' renombrado a '{nombre}' por '{await NombreAsync(actorId, ct)}'.");

        // El índice ÚNICO filtrado manda.
        try
        {
            await _db.SaveChangesAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateConcurrencyException)
        {
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla(ErrorNoExiste);
        }
        catch (DbUpdateException ex)
        {
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                await RegistrarFallaBaseAsync(ex, "no se pudo renombrar el equipo", ct);
                return ResultadoUsuario.Falla(ErrorGuardar);
            }
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla(ErrorRepetido);
        }
    }

    /// <summary>
    /// El supervisor pasa a ser miembro: se le rehoma en el equipo por la misma
    /// vía que lo haría la membresía. Si vivía en otro equipo sin ser su
    /// supervisor, ahora queda en este.
    /// </summary>
    public async Task<ResultadoUsuario> CambiarSupervisorAsync(int equipoId, int supervisorId, int actorId, CancellationToken ct)
    {
        var equipo = await _db.Equipos.FirstOrDefaultAsync(e => e.Id == equipoId, ct);
        if (equipo is null) return ResultadoUsuario.Falla(ErrorNoExiste);

        var supervisor = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == supervisorId, ct);
        var motivo = await ValidarSupervisorAsync(supervisor, equipoId, ct);
        if (motivo is not null) return ResultadoUsuario.Falla(motivo);

        equipo.SupervisorId = supervisor!.Id;
        // The previous supervisor keeps EquipoId and stays a member.
        supervisor.EquipoId = equipo.Id;
        Registrar(true, $"Supervisor del equipo '{equipo.Nombre}' cambiado a '{supervisor.NombreUsuario}' por '{await NombreAsync(actorId, ct)}'.");

        // El índice ÚNICO filtrado manda.
        try
        {
            await _db.SaveChangesAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateConcurrencyException)
        {
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla(ErrorNoExiste);
        }
        catch (DbUpdateException ex)
        {
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                await RegistrarFallaBaseAsync(ex, "no se pudo cambiar el supervisor", ct);
                return ResultadoUsuario.Falla(ErrorGuardar);
            }
            _db.ChangeTracker.Clear();
            // The name did not change, so a unique-index conflict here is taken to be the
            // supervisor one.
            return ResultadoUsuario.Falla("Ese usuario ya supervisa otro equipo.");
        }
    }

    /// <summary>
    /// El supervisor siempre queda dentro de la membresía.
    /// </summary>
    public async Task<ResultadoUsuario> GuardarMiembrosAsync(int equipoId, IReadOnlyCollection<int> usuarioIds, int actorId, CancellationToken ct)
    {
        var equipo = await _db.Equipos.FirstOrDefaultAsync(e => e.Id == equipoId, ct);
        if (equipo is null) return ResultadoUsuario.Falla(ErrorNoExiste);

        // The supervisor is added so they are always a member. Distinct keeps the count check
        // honest: [3,5,5] with supervisor 3 gives [3,5], a count of 2.
        var ids = usuarioIds.Append(equipo.SupervisorId).Distinct().ToList();
        var usuarios = await _db.Usuarios.Where(u => ids.Contains(u.Id)).ToListAsync(ct);
        // A shorter result means at least one id has no user row.
        if (usuarios.Count != ids.Count)
            return ResultadoUsuario.Falla("Alguno de los usuarios ya no existe.");

        foreach (var u in usuarios)
        {
            // The current team is excluded, so its own supervisor passes. Anyone who supervises
            // another team cannot be moved away from it.
            var supervisa = await SupervisaAsync(u.Id, equipoId, ct);
            if (supervisa is not null)
                return ResultadoUsuario.Falla($"«{u.NombreUsuario}» supervisa «{supervisa.Nombre}» y no puede cambiar de equipo.");
        }

        // Cambios de membresía y su bitácora en la MISMA transacción.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var u in usuarios)
                u.EquipoId = equipoId;
            // Quienes estaban y ya no: sin equipo asignado.
            var salieron = await _db.Usuarios
                .Where(u => u.EquipoId == equipoId && !ids.Contains(u.Id))
                .ToListAsync(ct);
            foreach (var u in salieron)
                u.EquipoId = null;

            Registrar(true, $"Miembros del equipo '{equipo.Nombre}' guardados por '{await NombreAsync(actorId, ct)}' ({ids.Count} miembros).");
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateException ex)
        {
            // No explicit rollback here. Disposing the uncommitted transaction through await using
            // rolls it back.
            if (ex is DbUpdateConcurrencyException)
            {
                _db.ChangeTracker.Clear();
                return ResultadoUsuario.Falla("No se pudieron guardar los miembros; intenta de nuevo.");
            }
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                // The rollback comes before the failure log and ignores ct. Otherwise the log
                // would be written inside the open transaction and lost when it is disposed.
                await tx.RollbackAsync(CancellationToken.None);
                await RegistrarFallaBaseAsync(ex, "no se pudieron guardar los miembros", ct);
                return ResultadoUsuario.Falla("No se pudieron guardar los miembros; intenta de nuevo.");
            }
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla("No se pudieron guardar los miembros; intenta de nuevo.");
        }
    }

    /// <summary>
    /// Miembros y supervisor quedan sin equipo: sin esto,
    /// eliminar un equipo ocupado fallaba por FK (SupervisorId no tiene borrado
    /// en cascada) y la bitácora no registraba nada.
    /// </summary>
    /// <remarks>
    /// Borrado atómico, como GuardarMiembrosAsync.
    /// </remarks>
    public async Task<ResultadoUsuario> EliminarAsync(int equipoId, int actorId, CancellationToken ct)
    {
        var equipo = await _db.Equipos.FirstOrDefaultAsync(e => e.Id == equipoId, ct);
        if (equipo is null) return ResultadoUsuario.Falla(ErrorNoExiste);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var miembros = await _db.Usuarios.Where(u => u.EquipoId == equipoId).ToListAsync(ct);
            // Members are detached before the team is removed so their EquipoId does not block the
            // delete. The supervisor is among them.
            foreach (var u in miembros)
                u.EquipoId = null;
            _db.Equipos.Remove(equipo);
            Registrar(true, $"Equipo '{equipo.Nombre}' eliminado por '{await NombreAsync(actorId, ct)}'.");
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateException ex)
        {
            // A concurrency failure means the team or a member row changed or vanished after it
            // was read.
            if (ex is DbUpdateConcurrencyException)
            {
                _db.ChangeTracker.Clear();
                return ResultadoUsuario.Falla(ErrorNoExiste);
            }
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                await tx.RollbackAsync(CancellationToken.None);
                await RegistrarFallaBaseAsync(ex, "no se pudo eliminar el equipo", ct);
                return ResultadoUsuario.Falla(ErrorGuardar);
            }
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla(ErrorNoExiste);
        }
    }

    // Comparación sin distinguir mayúsculas de minúsculas.
    private Task<bool> NombreRepetidoAsync(string nombre, int? exceptoId, CancellationToken ct)
    {
        // Both sides are uppercased so the comparison ignores case. With exceptoId null, no team
        // is excluded.
        var mayusculas = nombre.ToUpper();
        return _db.Equipos.AnyAsync(e => e.Id != exceptoId && e.Nombre.ToUpper() == mayusculas, ct);
    }

    /// <summary>
    /// AsNoTracking: only Nombre is read, and the team must not be attached to the context.
    /// </summary>
    private Task<Equipo?> SupervisaAsync(int usuarioId, int? exceptoEquipoId, CancellationToken ct) =>
        _db.Equipos.AsNoTracking().FirstOrDefaultAsync(e => e.SupervisorId == usuarioId && e.Id != exceptoEquipoId, ct);

    private async Task<string?> ValidarSupervisorAsync(Usuario? supervisor, int? exceptoEquipoId, CancellationToken ct)
    {
        // A missing user gets the same message as a user with the wrong role.
        if (supervisor is null || supervisor.Rol != RolUsuario.Supervisor)
            return "El supervisor debe tener rol Supervisor.";
        var supervisa = await SupervisaAsync(supervisor.Id, exceptoEquipoId, ct);
        return supervisa is null ? null : $"Ese usuario ya supervisa el equipo «{supervisa.Nombre}».";
    }

    private async Task<string> NombreAsync(int usuarioId, CancellationToken ct)
    {
        var nombre = await _db.Usuarios.Where(u => u.Id == usuarioId).Select(u => u.NombreUsuario).FirstOrDefaultAsync(ct);
        // Unknown actors show as "#" plus the id, for example "#42", so the log line is still
        // written.
        return nombre ?? $"#{usuarioId}";
    }

    private void Registrar(bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento { TimestampUtc = DateTime.UtcNow, Tipo = TipoEvento.Usuarios, Exito = exito, Mensaje = mensaje });
    }

    /// <summary>
    /// La falla de BASE se registra con el CONTEXTO LIMPIO,
    /// atrapando el fallo del log —el guardado principal ya falló y no debe
    /// enmascararse con un segundo error.
    /// </summary>
    private async Task RegistrarFallaBaseAsync(DbUpdateException ex, string accion, CancellationToken ct)
    {
        // Clearing removes the pending changes that failed, so this save writes only the log
        // entry.
        _db.ChangeTracker.Clear();
        var bitacora = new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            Tipo = TipoEvento.Usuarios,
            Exito = false,
            Mensaje = ErroresBase.Recortar($"Equipos: {accion}. {ErroresBase.Detalle(ex)}", 4000),
        };
        _db.Logs.Add(bitacora);
        try { await _db.SaveChangesAsync(ct); }
        catch (Exception logEx) when (logEx is not OperationCanceledException) { _db.Entry(bitacora).State = EntityState.Detached; }
    }
}
