/*
 * Manages user accounts in AppDbContext: listing, validation, creation and editing, the permission
 * to connect with AI, password changes and resets, lockout resets, session checks tied to the
 * password hash, per-user preferences, and deletion that first hands over everything that hangs
 * from the user. Most changing methods load a tracked entity, validate, stage the change plus a
 * log row through Registrar or RegistrarSeguridad, and then save once, so the change and its log
 * row are written together. Failures come back as ResultadoUsuario or ResultadoCambioPassword
 * messages rather than exceptions. EliminarAsync checks every destination first and then runs
 * three saves inside a single transaction.
 */
using System.Text.RegularExpressions;

namespace DescargaXML.Core.Servicios;

using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// Altas y bajas de usuarios CON dependencias: un alta a medias o un borrado a medias dejaba datos
// huérfanos o un login imposible.
//
// Contraseñas: solo PasswordHasher<Usuario>, sal aleatoria por hash, comparación en tiempo constante.
//
// El usuario se borra de verdad, y lo que cuelga de él se resuelve antes. Todo salvo el usuario inicial.
//
//   Pendiente      → los abiertos, a uno elegido si ve su empresa; si no, al responsable de la
//                    empresa. Los cerrados quedan sin responsable.
//   Empresa        → DEBE pasar antes a un usuario activo elegido.
//   EmpresaApoyo   → se eliminan las suyas, y las del destino sobre las empresas que recibe.
//   Equipo         → la supervisión pasa a un supervisor activo elegido; el equipo no se borra.
public sealed class ServicioUsuarios
{
    /// <summary>
    /// Public minimum length. ValidarPassword keeps its own local constant with the same value of
    /// 8, so changing this one alone does not change what validation accepts.
    /// </summary>
    public const int MinimoPassword = 8;

    /// <summary>
    /// Shared by every method: anything tracked here is written by the next SaveChangesAsync.
    /// Several methods call ChangeTracker.Clear after a failed save, which drops every pending
    /// change in this context, not only the failed one.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// VerifyHashedPassword can return Success, SuccessRehashNeeded or Failed. Only Failed is
    /// treated as a wrong password in CambiarPasswordAsync.
    /// </summary>
    private readonly PasswordHasher<Usuario> _hasher = new();

    public ServicioUsuarios(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The query projects to an anonymous type, so it reads only the listed columns plus the team
    /// name, ordered by login. UsuarioListado is then built in memory, so Usuario.Mostrar runs
    /// outside the query.
    /// </summary>
    public async Task<IReadOnlyList<UsuarioListado>> ListarAsync(CancellationToken ct)
    {
        var filas = await _db.Usuarios
            .AsNoTracking()
            .OrderBy(u => u.NombreUsuario)
            .Select(u => new
            {
                u.Id, u.NombreUsuario, u.Protegido, u.Nombre, u.Apellidos, u.Puesto, u.Correo, u.Telefono, u.Rol,
                u.EquipoId,
                Equipo = u.Equipo == null ? null : u.Equipo.Nombre, u.Activo, u.BloqueadoHastaUtc,
                u.SegundoFactorActivo, u.ExigirSegundoFactor, u.PuedeConectarIa,
            })
            .ToListAsync(ct);

        // Usuario.Mostrar receives the login, first name and surnames. Its result is stored next
        // to the raw fields, which are also passed along.
        return filas.Select(u => new UsuarioListado(
            u.Id, u.NombreUsuario, u.Protegido, DescargaXML.Core.Dominio.Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos),
            u.Nombre, u.Apellidos, u.Puesto, u.Correo, u.Telefono,
            u.Rol, u.EquipoId, u.Equipo, u.Activo, u.BloqueadoHastaUtc, u.SegundoFactorActivo,
            u.ExigirSegundoFactor, u.PuedeConectarIa)).ToList();
    }

    /// <summary>
    /// Uses AsNoTracking, so changing the returned entity is not saved by this service's
    /// SaveChangesAsync. Returns null when the id is not found.
    /// </summary>
    public Task<Usuario?> ObtenerAsync(int usuarioId, CancellationToken ct) =>
        _db.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.Id == usuarioId, ct);

    // El nombre de usuario es el de acceso: sin espacios y solo con caracteres que se teclean igual
    // en cualquier teclado.
    public static string? ValidarNombre(string nombre)
    {
        // Guards against a null despite the signature, so null reaches the length check and gets
        // the 3-to-100 message.
        nombre ??= "";
        // Example: "ab" (2 characters) fails, a 100-character login passes, and 101 fails.
        if (nombre.Length is < 3 or > 100) return "Escribe un usuario de 3 a 100 caracteres.";
        // Runs before the pattern so a space gets its own message. The pattern would reject it
        // anyway.
        if (nombre.Any(char.IsWhiteSpace)) return "El usuario no puede llevar espacios.";
        if (!PatronNombreValido.IsMatch(nombre))
            return "El usuario solo admite letras sin acento, números, punto, guion, guion bajo y @.";
        return null;
    }

    /// <summary>
    /// Only counts characters, not their order: "+34 (91) 123-45" passes, "12345" fails with 5
    /// characters, and 31 digits fail. It is applied to the trimmed text.
    /// </summary>
    private static readonly Regex PatronTelefono =
        new(@"^[0-9 +()\-]{7,30}$", RegexOptions.Compiled);
    // Lo que el usuario puede teclear: solo estos caracteres, en cualquier momento. El resto no es un
    // carácter inválido a medias, es sencillamente lo único que aquí no hace falta.
    private static readonly Regex PatronNombreValido =
        new(@"^[A-Za-z0-9._@-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the first error found, in a fixed order (names, lengths, email, phone, role), or
    /// null when everything passes. It does not touch the database, so uniqueness is checked by the
    /// callers.
    /// </summary>
    public static string? ValidarDatos(DatosUsuario d, bool exigirNombre)
    {
        // Trimmed copies, so a name of only spaces counts as empty.
        var nombre = d.Nombre?.Trim() ?? "";
        var apellidos = d.Apellidos?.Trim() ?? "";
        // With exigirNombre false both fields may be empty. With it true, both must be present:
        // "Ana" with empty surnames fails.
        if (exigirNombre && (nombre.Length == 0 || apellidos.Length == 0))
            return "Escribe nombre y apellidos.";
        // Puesto?.Trim().Length is an int?, and a null Puesto compares as false, so a missing job
        // title passes.
        if (nombre.Length > 100 || apellidos.Length > 100 || d.Puesto?.Trim().Length > 100)
            return "El nombre, los apellidos y el puesto admiten hasta 100 caracteres.";

        var correo = d.Correo?.Trim() ?? "";
        // Email is optional. A 255-character address is rejected before the parser is even tried.
        if (correo.Length > 0 && (correo.Length > 254 || !CorreoValido(correo)))
            return "El correo no es válido.";

        var telefono = d.Telefono?.Trim() ?? "";
        if (telefono.Length > 0 && !PatronTelefono.IsMatch(telefono))
            return "El teléfono solo admite números, espacios, +, -, ( y ) (7 a 30 caracteres).";

        // Rejects numeric values cast to RolUsuario that match no member, such as (RolUsuario)99.
        if (!Enum.IsDefined(d.Rol)) return "Rol no válido.";

        return null;
    }

    // MailAddress es el parser de direcciones de .NET; la dirección vale solo si lo que devuelve es
    // exactamente lo escrito.
    private static bool CorreoValido(string correo)
    {
        // MailAddress also accepts forms such as a display name followed by an address in angle
        // brackets. Its Address is then only the inner part, which differs from the input, so that
        // form is rejected. ValidarDatos calls this only with non-empty text.
        try { return new System.Net.Mail.MailAddress(correo).Address == correo; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Blank input is stored as null rather than "": "  Ana " becomes "Ana", and "   " becomes
    /// null.
    /// </summary>
    private static string? Limpio(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
    private static string? CorreoNormalizado(string? correo) => Limpio(correo)?.ToLowerInvariant();
    private async Task<bool> CorreoEnUsoAsync(string? correo, int? exceptoUsuarioId, CancellationToken ct) =>
        correo is not null &&
        await _db.Usuarios.AnyAsync(u => u.Id != exceptoUsuarioId && u.Correo != null && u.Correo.ToLower() == correo, ct);

    /// <summary>
    /// Order of checks: login, password, personal data with names required, then database checks
    /// for a case-insensitive login, the email and the team. Only after that is the user built,
    /// hashed, added and logged in a single save.
    /// </summary>
    public async Task<ResultadoUsuario> CrearAsync(string nombre, string password, string confirmacion,
        DatosUsuario datos, int actorId, CancellationToken ct)
    {
        // A null login becomes "" and fails the length check. " ana " is stored as "ana".
        nombre = nombre?.Trim() ?? string.Empty;
        var errorNombre = ValidarNombre(nombre);
        if (errorNombre is not null) return ResultadoUsuario.Falla(errorNombre);
        var errorPass = ValidarPassword(password, confirmacion);
        if (errorPass is not null) return ResultadoUsuario.Falla(errorPass);
        var errorDatos = ValidarDatos(datos, exigirNombre: true);
        if (errorDatos is not null) return ResultadoUsuario.Falla(errorDatos);

        // Both sides are upper-cased, so "Ana" and "ANA" count as the same login.
        var nombreMayusculas = nombre.ToUpper();
        if (await _db.Usuarios.AnyAsync(u => u.NombreUsuario.ToUpper() == nombreMayusculas, ct))
            return ResultadoUsuario.Falla("Ya existe un usuario con ese nombre.");
        var correo = CorreoNormalizado(datos.Correo);
        if (await CorreoEnUsoAsync(correo, exceptoUsuarioId: null, ct))
            return ResultadoUsuario.Falla("Ya existe un usuario con ese correo.");
        // The team is optional. When an id is given, it must still exist.
        if (datos.EquipoId is int equipoId && !await _db.Equipos.AnyAsync(e => e.Id == equipoId, ct))
            return ResultadoUsuario.Falla("Ese equipo ya no existe.");

        // New accounts always start active and never protected. PuedeConectarIa is not set here,
        // so it keeps the entity's default.
        var usuario = new Usuario {
            NombreUsuario = nombre, Activo = true, Protegido = false,
            Nombre = Limpio(datos.Nombre), Apellidos = Limpio(datos.Apellidos),
            Puesto = Limpio(datos.Puesto), Correo = correo, Telefono = Limpio(datos.Telefono),
            Rol = datos.Rol, EquipoId = datos.EquipoId,
        };
        // Only the hash is stored. The plain password is not kept on the entity.
        usuario.PasswordHash = _hasher.HashPassword(usuario, password);
        _db.Usuarios.Add(usuario);
        // Staged before the save so the log row and the new user are written in the same
        // SaveChangesAsync. When the save fails, Clear drops both.
        Registrar(true, $"Usuario '{nombre}' dado de alta por '{await NombreAsync(actorId, ct)}'.");
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            // Another insert may pass the pre-checks at the same moment. Clearing the tracker
            // drops the rejected user, then the login is checked again to pick the message. If the
            // login is free and an email was given, the email is blamed; otherwise the login is.
            _db.ChangeTracker.Clear();
            var otro = await _db.Usuarios.AnyAsync(u => u.NombreUsuario.ToUpper() == nombreMayusculas, ct);
            return ResultadoUsuario.Falla(otro ? "Ya existe un usuario con ese nombre."
                : correo is not null ? "Ya existe un usuario con ese correo."
                : "Ya existe un usuario con ese nombre.");
        }
        return ResultadoUsuario.Ok();
    }

    // exigirNombre solo si ya se escribió nombre o apellidos: entonces hacen falta los dos.
    public async Task<ResultadoUsuario> EditarAsync(int usuarioId, DatosUsuario datos, int actorId,
        CancellationToken ct)
    {
        // Tracked, because its fields are changed and saved below.
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        // When both name fields are blank, validation passes and both are stored as null further
        // down.
        var errorDatos = ValidarDatos(datos, exigirNombre: Limpio(datos.Nombre) is not null || Limpio(datos.Apellidos) is not null);
        if (errorDatos is not null) return ResultadoUsuario.Falla(errorDatos);
        // The protected account can keep or receive only the Administrador role.
        if (usuario.Protegido && datos.Rol != RolUsuario.Administrador)
            return ResultadoUsuario.Falla("El usuario inicial siempre es administrador.");
        // Demotion is blocked only when this user is currently an active admin and no other active
        // admin exists. Example: with admins 1 (active) and 2 (inactive), demoting 1 fails.
        if (usuario.Rol == RolUsuario.Administrador && usuario.Activo && datos.Rol != RolUsuario.Administrador &&
            !await _db.Usuarios.AnyAsync(u => u.Rol == RolUsuario.Administrador && u.Activo && u.Id != usuarioId, ct))
            return ResultadoUsuario.Falla("Debe quedar al menos un administrador activo.");

        // A team's supervisor must keep the Supervisor role and stay in that team. Moving them out
        // means changing the team's supervisor first.
        var equipo = await _db.Equipos.AsNoTracking().FirstOrDefaultAsync(e => e.SupervisorId == usuarioId, ct);
        if (equipo is not null)
        {
            if (datos.Rol != RolUsuario.Supervisor)
                return ResultadoUsuario.Falla($"Primero cambia el supervisor del equipo «{equipo.Nombre}».");
            if (datos.EquipoId != equipo.Id)
                return ResultadoUsuario.Falla($"Quien supervisa «{equipo.Nombre}» no puede estar en otro equipo.");
        }
        if (datos.EquipoId is int equipoId && !await _db.Equipos.AnyAsync(e => e.Id == equipoId, ct))
            return ResultadoUsuario.Falla("Ese equipo ya no existe.");

        // Another user may hold the same email, but this user's own current address does not
        // count.
        var correo = CorreoNormalizado(datos.Correo);
        if (await CorreoEnUsoAsync(correo, usuarioId, ct))
            return ResultadoUsuario.Falla("Ya existe un usuario con ese correo.");

        // Every field is overwritten, so a blank optional value clears what was stored.
        usuario.Nombre = Limpio(datos.Nombre); usuario.Apellidos = Limpio(datos.Apellidos);
        usuario.Puesto = Limpio(datos.Puesto); usuario.Correo = correo; usuario.Telefono = Limpio(datos.Telefono);
        usuario.Rol = datos.Rol; usuario.EquipoId = datos.EquipoId;
        Registrar(true, $"Usuario '{usuario.NombreUsuario}' editado por '{await NombreAsync(actorId, ct)}'.");
        // The save can still hit the unique email index when another edit runs at the same time.
        return await GuardarCorreoUnicoAsync(ct);
    }

    // Solo un administrador activo lo da o lo quita, sobre la ficha del usuario. Defensa en
    // el servicio, no solo en la pantalla.
    public async Task<ResultadoUsuario> EstablecerPuedeConectarIaAsync(int usuarioId, bool permitido,
        int actorId, CancellationToken ct)
    {
        // The actor is read from the database, not trusted from the caller: it must exist, be
        // Administrador and be active.
        var actor = await _db.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.Id == actorId, ct);
        if (actor is null || actor.Rol != RolUsuario.Administrador || !actor.Activo)
            return ResultadoUsuario.Falla("Solo un administrador puede conceder el permiso para conectarse con IA.");

        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        // When nothing changes, it returns Ok without writing a log row.
        if (usuario.PuedeConectarIa == permitido) return ResultadoUsuario.Ok();

        usuario.PuedeConectarIa = permitido;
        var accion = permitido ? "concedido" : "retirado";
        Registrar(true, $"Permiso para conectarse con IA {accion} a '{usuario.NombreUsuario}' por '{actor.NombreUsuario}'.");
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    // Los datos de contacto que el propio usuario edita: nombre y apellidos son OBLIGATORIOS; puesto,
    // rol y equipo no los toca.
    public async Task<ResultadoUsuario> EditarMisDatosAsync(int usuarioId, string? nombre, string? apellidos,
        string? correo, string? telefono, CancellationToken ct)
    {
        // Tracked, because the four contact fields are changed and saved below.
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        // The stored Puesto, Rol and EquipoId are passed back in, so only the four contact fields
        // can fail validation. The user cannot change their role or team through this path.
        var errorDatos = ValidarDatos(
            new DatosUsuario(nombre, apellidos, usuario.Puesto, correo, telefono, usuario.Rol, usuario.EquipoId),
            exigirNombre: true);
        if (errorDatos is not null) return ResultadoUsuario.Falla(errorDatos);
        // Normalized as in CrearAsync and EditarAsync, so the uniqueness check compares lower-case
        // addresses.
        var correoNormal = CorreoNormalizado(correo);
        if (await CorreoEnUsoAsync(correoNormal, usuarioId, ct))
            return ResultadoUsuario.Falla("Ya existe un usuario con ese correo.");

        usuario.Nombre = Limpio(nombre); usuario.Apellidos = Limpio(apellidos);
        usuario.Correo = correoNormal; usuario.Telefono = Limpio(telefono);
        Registrar(true, $"'{usuario.NombreUsuario}' actualizó sus datos.");
        return await GuardarCorreoUnicoAsync(ct);
    }

    // Un choque con el índice único del correo (otro guardado a la vez) se informa como correo en uso.
    private async Task<ResultadoUsuario> GuardarCorreoUnicoAsync(CancellationToken ct)
    {
        // Clear drops the staged field changes and the Registrar log row together, so a failed
        // edit leaves no log entry.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla("Ya existe un usuario con ese correo.");
        }
        return ResultadoUsuario.Ok();
    }

    // La ficha de la gestión: cuánta carga pesa sobre un usuario antes de tenerlo delante.
    public async Task<CargaUsuario> CargaDeAsync(int usuarioId, CancellationToken ct)
    {
        // Four separate queries. Only open pending items are counted, and the team name is null
        // when the user supervises none.
        var responsable = await _db.Empresas.CountAsync(e => e.ResponsableId == usuarioId, ct);
        var apoyo = await _db.EmpresasApoyo.CountAsync(a => a.UsuarioId == usuarioId, ct);
        var equipo = await _db.Equipos.Where(e => e.SupervisorId == usuarioId)
            .Select(e => e.Nombre).FirstOrDefaultAsync(ct);
        var pendientes = await _db.Pendientes
            .CountAsync(p => p.ResponsableId == usuarioId && p.Estado != EstadoPendiente.Cerrado, ct);
        return new CargaUsuario(responsable, apoyo, equipo, pendientes);
    }

    // UNA consulta por cosa, no una por usuario.
    public async Task<IReadOnlyDictionary<int, CargaUsuario>> CargasAsync(CancellationToken ct)
    {
        // Each grouped list holds one row per user that has that kind of load. Users with no load
        // at all have no key in the returned dictionary, so callers must read a missing key as
        // zero.
        var responsables = await _db.Empresas.Where(e => e.ResponsableId != null)
            .GroupBy(e => e.ResponsableId!.Value)
            .Select(g => new { Id = g.Key, N = g.Count() }).ToListAsync(ct);
        var apoyos = await _db.EmpresasApoyo
            .GroupBy(a => a.UsuarioId)
            .Select(g => new { Id = g.Key, N = g.Count() }).ToListAsync(ct);
        var equipos = await _db.Equipos
            .Select(e => new { e.SupervisorId, e.Nombre }).ToListAsync(ct);
        var pendientes = await _db.Pendientes
            .Where(p => p.ResponsableId != null && p.Estado != EstadoPendiente.Cerrado)
            .GroupBy(p => p.ResponsableId!.Value)
            .Select(g => new { Id = g.Key, N = g.Count() }).ToListAsync(ct);

        // The ids from all four lists are merged, then each list is searched in memory. Example: a
        // user responsible for 2 companies and 1 open pending item, with no support links or team,
        // gets CargaUsuario(2, 0, null, 1).
        return responsables.Select(x => x.Id)
            .Concat(apoyos.Select(x => x.Id))
            .Concat(pendientes.Select(x => x.Id))
            .Concat(equipos.Select(x => x.SupervisorId))
            .Distinct()
            .ToDictionary(id => id, id => new CargaUsuario(
                responsables.FirstOrDefault(x => x.Id == id)?.N ?? 0,
                apoyos.FirstOrDefault(x => x.Id == id)?.N ?? 0,
                equipos.FirstOrDefault(x => x.SupervisorId == id)?.Nombre,
                pendientes.FirstOrDefault(x => x.Id == id)?.N ?? 0));
    }

    // Dos destinos: las empresas que lo reciben (obligatorio) y los pendientes que se queda (no es
    // obligatorio: sin destino, cada pendiente vuelve al responsable de su empresa). Si supervisa un
    // equipo, el supervisor pasa a ser quien se le nombre. El usuario inicial no se borra nunca.
    public async Task<ResultadoUsuario> EliminarAsync(int usuarioId, int actorId, int? nuevoResponsableId,
        int? nuevoSupervisorId, int? destinoPendientes, CancellationToken ct)
    {
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");

        // Read before the checks because the log row for a refused attempt on the protected
        // account needs the actor's name.
        var actorNombre = await NombreAsync(actorId, ct);
        // This refusal is the only one that is logged, and it is saved right away, so even a
        // blocked attempt leaves a trace.
        if (usuario.Protegido)
        {
            Registrar(false, $"'{actorNombre}' intentó eliminar al usuario protegido '{usuario.NombreUsuario}'.");
            await _db.SaveChangesAsync(ct);
            return ResultadoUsuario.Falla($"El usuario '{usuario.NombreUsuario}' está protegido y no se puede eliminar.");
        }
        if (usuarioId == actorId)
            return ResultadoUsuario.Falla("No puedes eliminar tu propio usuario.");

        // The load decides which destinations are required. A nuevoResponsableId is ignored when
        // the user owns no company, and likewise for the supervisor.
        var carga = await CargaDeAsync(usuarioId, ct);
        Usuario? destinoEmpresas = null;
        if (carga.EmpresasResponsable > 0)
        {
            // The company destination must be another user, must exist and must be active. Its
            // role is not checked.
            if (nuevoResponsableId is int rid && rid != usuarioId)
                destinoEmpresas = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == rid, ct);
            if (destinoEmpresas is null)
                return ResultadoUsuario.Falla("Elige a quién pasan sus empresas.");
            if (!destinoEmpresas.Activo)
                return ResultadoUsuario.Falla("Ese usuario está inactivo; elige otro para sus empresas.");
        }

        Equipo? equipo = null;
        Usuario? nuevoSupervisor = null;
        // The new supervisor must be another user with role Supervisor, must be active, and must
        // not already supervise a different team.
        if (carga.EquipoSupervisado is not null)
        {
            equipo = await _db.Equipos.FirstAsync(e => e.SupervisorId == usuarioId, ct);
            if (nuevoSupervisorId is not int sid || sid == usuarioId)
                return ResultadoUsuario.Falla($"Elige el nuevo supervisor de «{equipo.Nombre}».");
            nuevoSupervisor = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == sid, ct);
            if (nuevoSupervisor is null || nuevoSupervisor.Rol != RolUsuario.Supervisor)
                return ResultadoUsuario.Falla("El supervisor debe tener rol Supervisor.");
            if (!nuevoSupervisor.Activo)
                return ResultadoUsuario.Falla("Ese usuario está inactivo.");
            if (await _db.Equipos.AsNoTracking().FirstOrDefaultAsync(e => e.SupervisorId == sid && e.Id != equipo.Id, ct)
                is Equipo otro)
                return ResultadoUsuario.Falla($"Ese usuario ya supervisa el equipo «{otro.Nombre}».");
        }

        // El destino de los pendientes, si se da, ha de ser otro usuario y estar activo.
        if (destinoPendientes is int did &&
            (did == usuarioId || !await _db.Usuarios.AnyAsync(u => u.Id == did && u.Activo, ct)))
            return ResultadoUsuario.Falla("Elige un usuario activo para sus pendientes.");

        // Example: "Usuario 'ana' eliminado por 'admin'; 3 empresas pasan a 'luis'." The number of
        // reassigned pending items is appended later, once it is known.
        var resumen = $"Usuario '{usuario.NombreUsuario}' eliminado por '{actorNombre}'";
        if (destinoEmpresas is not null)
            resumen += carga.EmpresasResponsable == 1
                ? $"; 1 empresa pasa a '{destinoEmpresas.NombreUsuario}'"
                : $"; {carga.EmpresasResponsable} empresas pasan a '{destinoEmpresas.NombreUsuario}'";
        if (equipo is not null)
            resumen += $"; el equipo «{equipo.Nombre}» pasa a '{nuevoSupervisor!.NombreUsuario}'";
        resumen += ".";

        // Varias escrituras que deben quedar todas o ninguna, así que van en una transacción.
        await using var transaccion = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The companies move to the destination, and the destination's support links on those
            // same companies are removed. The new owner then no longer also appears as support
            // there.
            if (destinoEmpresas is not null)
            {
                var empresas = await _db.Empresas.Where(e => e.ResponsableId == usuarioId).ToListAsync(ct);
                var empresaIds = empresas.Select(e => e.Id).ToList();
                foreach (var empresa in empresas)
                    empresa.ResponsableId = destinoEmpresas.Id;
                _db.EmpresasApoyo.RemoveRange(await _db.EmpresasApoyo
                    .Where(a => a.UsuarioId == destinoEmpresas.Id && empresaIds.Contains(a.EmpresaId)).ToListAsync(ct));
            }
            // Every support link of the user being deleted is removed, whether or not their
            // companies moved.
            _db.EmpresasApoyo.RemoveRange(
                await _db.EmpresasApoyo.Where(a => a.UsuarioId == usuarioId).ToListAsync(ct));
            // Setting the new supervisor's EquipoId moves them into the team they now supervise,
            // out of any other team.
            if (equipo is not null && nuevoSupervisor is not null)
            {
                equipo.SupervisorId = nuevoSupervisor.Id;
                nuevoSupervisor.EquipoId = equipo.Id;
            }
            usuario.EquipoId = null;

            // This save must come before the pending items are reassigned. The company lookup and
            // the visibility rule below read from the database, and they must already see the
            // transferred companies under their new owner.
            await _db.SaveChangesAsync(ct);

            // Se redistribuyen todos los pendientes NO cerrados: al destino elegido si ve la empresa del
            // pendiente, y si no al responsable de esa empresa, o a nadie si no lo tiene.
            var pedidos = await _db.Pendientes
                .Where(p => p.ResponsableId == usuarioId && p.Estado != EstadoPendiente.Cerrado).ToListAsync(ct);
            // Sum of the counts returned by ResponsablesPendientes.AplicarAsync.
            var reasignados = 0;
            if (pedidos.Count > 0)
            {
                // El traspaso es una operación DEL USUARIO, con id y no «operación del sistema»:
                // el historial del pendiente debe decir por quién se movió. La visibilidad
                // se resuelve POR EMPRESA.
                var accion = new UsuarioAccion(actorId, actorNombre);
                // Item2 is used as the set of company ids the chosen destination sees. When no
                // destination is given, or the call returns null, every pending item falls back to
                // its company's owner.
                var visibles = destinoPendientes is null ? null
                    : (await ReglaVisibilidad.CalcularAsync(_db, destinoPendientes.Value, ct))?.Item2;
                var responsablesEmpresa = await _db.Empresas.AsNoTracking()
                    .Where(e => e.ResponsableId != null)
                    .ToDictionaryAsync(e => e.Id, e => e.ResponsableId, ct);
                // Example: destination 9 sees companies {3, 4}. An item on company 3 goes to 9. An
                // item on company 5, owned by user 2, goes to 2. An item on a company with no
                // owner goes to null.
                int? ResponsableDestino(PendienteCliente p) =>
                    destinoPendientes is int r && visibles is not null && visibles.Contains(p.EmpresaId)
                        ? r : responsablesEmpresa.GetValueOrDefault(p.EmpresaId);
                // Grouping by target gives one AplicarAsync call per new owner, with the null
                // target as a group of its own.
                foreach (var grupo in pedidos.GroupBy(ResponsableDestino))
                    reasignados += await ResponsablesPendientes.AplicarAsync(_db, grupo.ToList(),
                        grupo.Key, accion, null, DateTime.UtcNow, ct);
            }
            // Closed items are not reassigned. They are only detached from the user who is about
            // to be removed.
            var cerrados = await _db.Pendientes
                .Where(p => p.ResponsableId == usuarioId && p.Estado == EstadoPendiente.Cerrado).ToListAsync(ct);
            foreach (var pendiente in cerrados) pendiente.ResponsableId = null;

            await _db.SaveChangesAsync(ct);

            // [..^1] drops the final "." before the count is appended, for example "...pasan a
            // 'luis'; 2 pendientes reasignados."
            if (reasignados > 0)
                resumen = resumen[..^1] + $"; {(reasignados == 1 ? "1 pendiente reasignado" : $"{reasignados} pendientes reasignados")}.";
            // Removed last, after every reference to the user has been moved or cleared.
            _db.Usuarios.Remove(usuario);
            Registrar(true, resumen);
            await _db.SaveChangesAsync(ct);
            // If an exception leaves the block before this commit, disposing the transaction rolls
            // back all three saves.
            await transaccion.CommitAsync(ct);
            return ResultadoUsuario.Ok();
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict is reported as the user having disappeared. Clearing the
            // tracker discards what the rolled-back saves had staged, and other exception types
            // propagate.
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        }
        catch (DbUpdateException)
        {
            _db.ChangeTracker.Clear();
            return ResultadoUsuario.Falla("No se pudo eliminar al usuario; intenta de nuevo.");
        }
    }

    public async Task<ResultadoCambioPassword> CambiarPasswordAsync(int actorId, string actual, string nueva,
        string confirmacion, CancellationToken ct)
    {
        // The actor changes only their own password: the id looked up is the actor's.
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == actorId, ct);
        if (usuario is null) return ResultadoCambioPassword.Falla("Ese usuario ya no existe.");
        // An empty current password fails without calling the hasher. The current password is
        // verified before the new one is even looked at.
        if (string.IsNullOrEmpty(actual) ||
            _hasher.VerifyHashedPassword(usuario, usuario.PasswordHash, actual) == PasswordVerificationResult.Failed)
            return ResultadoCambioPassword.Falla("La contraseña actual no es correcta.");
        var error = ValidarPassword(nueva, confirmacion);
        if (error is not null) return ResultadoCambioPassword.Falla(error);
        // Compared as plain text before hashing: reusing the same password is refused even though
        // its new hash would differ.
        if (nueva == actual) return ResultadoCambioPassword.Falla("La contraseña nueva debe ser distinta de la actual.");

        usuario.PasswordHash = _hasher.HashPassword(usuario, nueva);
        Registrar(true, $"'{usuario.NombreUsuario}' cambió su contraseña.");
        await _db.SaveChangesAsync(ct);
        // The returned user carries the new hash, so Sello now gives a different stamp than any
        // cookie issued before.
        return ResultadoCambioPassword.Ok(usuario);
    }

    // El usuario inicial (protegido) es la cuenta con la que se entra cuando no queda ningún
    // administrador: el instalador restablece su contraseña desde fuera de la app. Por eso
    // desbloquea: es el derecho de entrar el que se le estaba negando.
    public async Task<string?> NombreProtegidoAsync(CancellationToken ct) =>
        await _db.Usuarios.Where(u => u.Protegido).OrderBy(u => u.Id).Select(u => u.NombreUsuario)
            .FirstOrDefaultAsync(ct);

    public async Task<ResultadoUsuario> RestablecerPasswordProtegidoAsync(string nueva, string confirmacion,
        CancellationToken ct)
    {
        // The lowest Id wins when several rows are marked Protegido, the same rule as
        // NombreProtegidoAsync, so both methods refer to the same account.
        var protegido = await _db.Usuarios.Where(u => u.Protegido).OrderBy(u => u.Id).FirstOrDefaultAsync(ct);
        if (protegido is null) return ResultadoUsuario.Falla("La base no tiene usuario inicial (protegido).");
        // This path has no actor or role check. Only the password rules apply.
        var error = ValidarPassword(nueva, confirmacion);
        if (error is not null) return ResultadoUsuario.Falla(error);

        // The new hash changes that account's Sello, so its existing sessions stop validating.
        protegido.PasswordHash = _hasher.HashPassword(protegido, nueva);
        protegido.IntentosFallidos = 0;
        protegido.BloqueadoHastaUtc = null;
        Registrar(true, $"Contraseña del usuario inicial '{protegido.NombreUsuario}' restablecida desde el instalador.");
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    public async Task<ResultadoUsuario> RestablecerContrasenaAsync(int usuarioId, string nueva, string confirmacion,
        int actorId, CancellationToken ct)
    {
        // Order: the target must exist, the actor must be Administrador, self-reset is refused,
        // then the password rules. The actor's Activo flag is not read here.
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        var administrador = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == actorId, ct);
        if (administrador is null || administrador.Rol != RolUsuario.Administrador)
            return ResultadoUsuario.Falla("Solo un administrador puede restablecer contraseñas.");
        if (usuarioId == actorId)
            return ResultadoUsuario.Falla("Para cambiar tu propia contraseña, ve a Mi cuenta.");
        var error = ValidarPassword(nueva, confirmacion);
        if (error is not null) return ResultadoUsuario.Falla(error);

        usuario.PasswordHash = _hasher.HashPassword(usuario, nueva);
        // Falls back to "#id" when the actor row is missing.
        var actorNombre = await NombreAsync(actorId, ct);
        Registrar(true, $"Contraseña de '{usuario.NombreUsuario}' restablecida por '{actorNombre}'.");
        // Resetear la contraseña debe desbloquear también: si no, el usuario restablecido
        // seguiría bloqueado y no podría entrar con la contraseña provisional.
        if (usuario.BloqueadoHastaUtc is not null)
            RegistrarSeguridad(true, $"Usuario '{usuario.NombreUsuario}' desbloqueado al restablecer su contraseña por '{actorNombre}'.");
        // Always reset, even when the account was not locked. The security log row is written only
        // when a lock date was set.
        usuario.IntentosFallidos = 0;
        usuario.BloqueadoHastaUtc = null;
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    /// <summary>
    /// Same rule as the reset above: the counters are always cleared, but a Seguridad log row is
    /// added only when BloqueadoHastaUtc had a value.
    /// </summary>
    public async Task<ResultadoUsuario> DesbloquearAsync(int usuarioId, int actorId, CancellationToken ct)
    {
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return ResultadoUsuario.Falla("Ese usuario ya no existe.");
        var administrador = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == actorId, ct);
        if (administrador is null || administrador.Rol != RolUsuario.Administrador)
            return ResultadoUsuario.Falla("Solo un administrador puede desbloquear usuarios.");
        if (usuario.BloqueadoHastaUtc is not null)
            RegistrarSeguridad(true, $"Usuario '{usuario.NombreUsuario}' desbloqueado por '{administrador.NombreUsuario}'.");
        usuario.IntentosFallidos = 0;
        usuario.BloqueadoHastaUtc = null;
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    // Marca para invalidar la cookie cuando se cambia la contraseña: deriva del hash vigente.
    public static string Sello(string passwordHash) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(passwordHash)))[..16].ToLowerInvariant();

    /// <summary>
    /// Returns null without querying when the id or stamp is missing. The query also returns
    /// nothing for inactive users, so deactivating an account ends its sessions.
    /// </summary>
    public async Task<SesionUsuario?> SesionAsync(int? usuarioId, string? sello, CancellationToken ct)
    {
        if (usuarioId is not int id || string.IsNullOrEmpty(sello)) return null;
        var usuario = await _db.Usuarios.Where(u => u.Id == id && u.Activo)
            .Select(u => new { u.PasswordHash, u.PosicionMenu, u.MenuEncogido, u.Rol, u.FiltrosOcultos })
            .FirstOrDefaultAsync(ct);
        // The stamp is recomputed from the current hash on every call. After any password change
        // the old cookie's stamp no longer matches.
        return usuario is not null && Sello(usuario.PasswordHash) == sello
            ? new SesionUsuario(
                new PreferenciasMenu(usuario.PosicionMenu, usuario.MenuEncogido),
                usuario.Rol, usuario.FiltrosOcultos)
            : null;
    }

    /// <summary>
    /// Same check as SesionAsync, keeping only whether it succeeded.
    /// </summary>
    public async Task<bool> SesionVigenteAsync(int? usuarioId, string? sello, CancellationToken ct) =>
        await SesionAsync(usuarioId, sello, ct) is not null;

    public async Task<bool> GuardarPosicionMenuAsync(int usuarioId, PosicionMenu posicion, CancellationToken ct)
    {
        // Rejects values cast to PosicionMenu that match no member. Returns false, not an
        // exception, for that case and for an unknown user.
        if (!Enum.IsDefined(posicion)) return false;
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return false;
        usuario.PosicionMenu = posicion;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    // Los dos ajustes del aviso que el propio usuario decide. null si quedó aplicado; el
    // texto del motivo si no, para la página.
    public async Task<string?> GuardarAvisosAsync(int usuarioId, FrecuenciaAvisos frecuencia,
        bool baja, bool media, CancellationToken ct)
    {
        // Returns a message for the page instead of a result object. Example: (FrecuenciaAvisos)99
        // gives "Elige una frecuencia."
        if (!Enum.IsDefined(frecuencia)) return "Elige una frecuencia.";

        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return "No encontramos tu usuario.";

        usuario.FrecuenciaAvisos = frecuencia;
        usuario.AvisosBaja = baja;
        usuario.AvisosMedia = media;
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Silent when the user is missing: nothing is saved and nothing is reported.
    /// </summary>
    public async Task GuardarMenuEncogidoAsync(int usuarioId, bool encogido, CancellationToken ct)
    {
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return;
        usuario.MenuEncogido = encogido;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Same pattern as GuardarMenuEncogidoAsync: a missing user is ignored.
    /// </summary>
    public async Task GuardarFiltrosOcultosAsync(int usuarioId, bool ocultos, CancellationToken ct)
    {
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (usuario is null) return;
        usuario.FiltrosOcultos = ocultos;
        await _db.SaveChangesAsync(ct);
    }

    // Lo que hay que cumplir, y nada más: nada de mayúsculas, eñes ni signos obligatorios.
    public static string? ValidarPassword(string password, string confirmacion)
    {
        // Length is the only strength rule, counted in UTF-16 chars: "1234567" fails, "12345678"
        // passes. A null password also gets the length message.
        const int minimo = 8;
        if (string.IsNullOrEmpty(password) || password.Length < minimo)
            return $"La contraseña debe tener al menos {minimo} caracteres.";
        // Checked after the length, so a short password reports its length even when the
        // confirmation also differs.
        if (password != confirmacion) return "La contraseña y su confirmación no coinciden.";
        return null;
    }

    /// <summary>
    /// Falls back to "#42" for a missing user 42, so log messages always name someone.
    /// </summary>
    private async Task<string> NombreAsync(int usuarioId, CancellationToken ct) =>
        await _db.Usuarios.Where(u => u.Id == usuarioId).Select(u => u.NombreUsuario)
            .FirstOrDefaultAsync(ct) ?? $"#{usuarioId}";

    /// <summary>
    /// Only stages the row. It is written by the caller's next SaveChangesAsync and discarded by
    /// ChangeTracker.Clear.
    /// </summary>
    private void Registrar(bool exito, string mensaje) =>
        _db.Logs.Add(new LogEvento {
            TimestampUtc = DateTime.UtcNow, Tipo = TipoEvento.Usuarios, Exito = exito, Mensaje = mensaje });

    /// <summary>
    /// Same as Registrar but typed Seguridad. It is used for unlocks, which are kept apart from the
    /// routine user changes logged as Usuarios.
    /// </summary>
    private void RegistrarSeguridad(bool exito, string mensaje) =>
        _db.Logs.Add(new LogEvento {
            TimestampUtc = DateTime.UtcNow, Tipo = TipoEvento.Seguridad, Exito = exito, Mensaje = mensaje });
}
