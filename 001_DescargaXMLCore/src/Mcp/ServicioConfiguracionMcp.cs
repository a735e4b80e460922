using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>Lectura y cambios de la conexión con IA (<see cref="ConfiguracionMcp"/>): encendido, dirección pública y las plataformas permitidas.</summary>
public sealed class ServicioConfiguracionMcp
{
    /// <summary>El tope de largo de la dirección pública.</summary>
    public const int LongitudMaximaUrl = 300;

    /// <summary>El motivo cuando quien enciende la conexión con IA no es un administrador activo.</summary>
    public const string MensajeSoloAdministrador = "Solo un administrador puede encender o apagar la conexión con IA.";

    /// <summary>El motivo cuando quien enciende o apaga una plataforma de IA no es un administrador activo.</summary>
    public const string MensajeSoloAdministradorPlataformas = "Solo un administrador puede encender o apagar una plataforma de IA.";

    /// <summary>El motivo del rechazo cuando la dirección trae puerto.</summary>
    public const string MensajePuerto = "Claude, ChatGPT y Gemini solo se conectan por el puerto 443: escribe la dirección sin puerto, por ejemplo https://control.tudominio.mx.";

    /// <summary>La base de datos.</summary>
    private readonly AppDbContext _db;

    /// <summary>La hora actual.</summary>
    private readonly TimeProvider _reloj;

    /// <summary>Se construye con su base y un <see cref="TimeProvider"/>.</summary>
    public ServicioConfiguracionMcp(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>La fila única de la configuración; de no existir, una apagada y sin dirección.</summary>
    public async Task<ConfiguracionMcp> LeerAsync(CancellationToken ct)
    {
        return await _db.ConfiguracionesMcp.AsNoTracking().FirstOrDefaultAsync(c => c.Id == 1, ct)
            ?? new ConfiguracionMcp { Encendido = false };
    }

    /// <summary>Quién aceptó el aviso, con usuario y nombre, o null si nadie lo ha aceptado.</summary>
    public async Task<string?> NombreAceptanteAsync(CancellationToken ct)
    {
        var configuracion = await LeerAsync(ct);
        if (configuracion.AvisoAceptadoPorUsuarioId is not int id)
        {
            return null;
        }

        var usuario = await _db.Usuarios.AsNoTracking()
            .Where(u => u.Id == id)
            .Select(u => new { u.NombreUsuario, u.Nombre, u.Apellidos })
            .FirstOrDefaultAsync(ct);
        // A deleted acceptor gives null even though AvisoAceptadoPorUsuarioId is set.
        return usuario is null ? null : Usuario.Mostrar(usuario.NombreUsuario, usuario.Nombre, usuario.Apellidos);
    }

    /// <summary>Enciende la conexión con IA con la dirección dada ya normalizada y anota quién aceptó el aviso y cuándo; solo un administrador activo puede hacerlo.</summary>
    public async Task EncenderAsync(int usuarioId, string urlPublica, CancellationToken ct)
    {
        // The address is validated before the role check, so a bad address fails the same way for
        // anyone.
        var url = NormalizarUrlPublica(urlPublica);
        if (!await _db.Usuarios.AnyAsync(u => u.Id == usuarioId && u.Activo && u.Rol == RolUsuario.Administrador, ct))
        {
            throw new InvalidOperationException(MensajeSoloAdministrador);
        }

        var fila = await FilaAsync(ct);
        // One timestamp keeps AvisoAceptadoUtc and ModificadoUtc equal.
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        fila.Encendido = true;
        fila.UrlPublica = url;
        // Each call overwrites the previous acceptor, even if the connection was already on.
        fila.AvisoAceptadoPorUsuarioId = usuarioId;
        fila.AvisoAceptadoUtc = ahora;
        fila.ModificadoUtc = ahora;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Deja de dar servicio y no olvida nada: el aviso y la dirección siguen guardados. Apagar lo ya apagado es no hacer nada.</summary>
    public async Task ApagarAsync(CancellationToken ct)
    {
        // This does not use FilaAsync, so switching off never creates the row.
        var fila = await _db.ConfiguracionesMcp.FirstOrDefaultAsync(c => c.Id == 1, ct);
        if (fila is null || !fila.Encendido)
        {
            return;
        }

        fila.Encendido = false;
        fila.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Guarda la dirección pública ya normalizada (<see cref="NormalizarUrlPublica"/>); vacía, la quita.</summary>
    public async Task GuardarUrlPublicaAsync(string urlPublica, CancellationToken ct)
    {
        var url = NormalizarUrlPublica(urlPublica);
        var fila = await FilaAsync(ct);
        fila.UrlPublica = url;
        fila.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Si la casilla de una plataforma está marcada; sin fila, ninguna.</summary>
    public async Task<bool> PlataformaPermitidaAsync(Plataforma plataforma, CancellationToken ct)
    {
        var permitidas = await _db.ConfiguracionesMcp.AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.PlataformasPermitidas)
            .FirstOrDefaultAsync(ct);
        // With no row the query yields the default value, and Permite is still called on it. That
        // default must answer false for every platform.
        return permitidas.Permite(plataforma);
    }

    /// <summary>Marca una plataforma como permitida y lo anota en la bitácora; sin administrador activo o sin el aviso aceptado falla, y ya encendida no hace nada.</summary>
    public async Task EncenderPlataformaAsync(int usuarioId, Plataforma plataforma, bool aceptoAviso, CancellationToken ct)
    {
        // The user is read whole so that NombreUsuario is copied into the log as it is at the time
        // of the change.
        var admin = await AdministradorAsync(usuarioId, ct)
            ?? throw new InvalidOperationException(MensajeSoloAdministradorPlataformas);
        if (!aceptoAviso)
        {
            throw new InvalidOperationException(
                $"Para encender {TextosPlataforma.Nombre(plataforma)} acepta el aviso: los datos consultados los procesa {TextosPlataforma.Proveedor(plataforma)}.");
        }

        var fila = await FilaAsync(ct);
        // Admin and notice checks come first, so they fail even when the platform is already
        // allowed. Returning here adds no log entry.
        if (fila.PlataformasPermitidas.Permite(plataforma))
        {
            return;
        }

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // OR adds only this platform's flag and leaves the others as they are.
        fila.PlataformasPermitidas |= plataforma.Bandera();
        fila.ModificadoUtc = ahora;
        _db.AvisosPlataformaMcp.Add(new AvisoPlataformaMcp
        {
            Plataforma = plataforma,
            Encendida = true,
            UsuarioId = admin.Id,
            NombreUsuario = admin.NombreUsuario,
            FechaUtc = ahora,
        });
        // The flag and its log entry go out in the same SaveChangesAsync call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Quitarle la bandera a una plataforma y anotarlo — sin fila o ya apagada no hay nada que quitarle, y no se ensucia la bitácora.</summary>
    public async Task ApagarPlataformaAsync(int usuarioId, Plataforma plataforma, CancellationToken ct)
    {
        var admin = await AdministradorAsync(usuarioId, ct) ?? throw new InvalidOperationException(MensajeSoloAdministradorPlataformas);
        // A missing row is not created just to switch something off.
        var fila = await _db.ConfiguracionesMcp.FirstOrDefaultAsync(c => c.Id == 1, ct);
        if (fila is null || !fila.PlataformasPermitidas.Permite(plataforma))
        {
            return;
        }

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // AND with the complement clears only this platform's flag.
        fila.PlataformasPermitidas &= ~plataforma.Bandera();
        fila.ModificadoUtc = ahora;
        _db.AvisosPlataformaMcp.Add(new AvisoPlataformaMcp
        {
            Plataforma = plataforma,
            Encendida = false,
            UsuarioId = admin.Id,
            NombreUsuario = admin.NombreUsuario,
            FechaUtc = ahora,
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>El último encendido de cada plataforma, con quién y cuándo.</summary>
    public async Task<IReadOnlyDictionary<Plataforma, AvisoPlataformaMcp>> UltimosEncendidosAsync(CancellationToken ct)
    {
        var avisos = await _db.AvisosPlataformaMcp.AsNoTracking()
            .Where(a => a.Encendida)
            .OrderByDescending(a => a.FechaUtc)
            .ThenByDescending(a => a.Id)
            .ToListAsync(ct);
        // The list is sorted newest first, and GroupBy keeps that order inside each group, so
        // First is the latest switch-on. Id breaks ties between entries with the same FechaUtc.
        return avisos.GroupBy(a => a.Plataforma).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>El usuario dado si es un administrador activo, o null.</summary>
    private async Task<Usuario?> AdministradorAsync(int usuarioId, CancellationToken ct)
    {
        return await _db.Usuarios.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == usuarioId && u.Activo && u.Rol == RolUsuario.Administrador, ct);
    }

    /// <summary>Normaliza la dirección pública: vacía da null; si no, exige <c>https://</c> y un dominio sin puerto, sin ruta, consulta ni fragmento, y la entrega sin barra final y con el dominio en minúsculas.</summary>
    public static string? NormalizarUrlPublica(string? texto)
    {
        var url = texto?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        if (url.Length > LongitudMaximaUrl)
        {
            throw new InvalidOperationException($"La dirección pasa de {LongitudMaximaUrl} caracteres.");
        }

        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("La dirección debe empezar con https://, por ejemplo https://control.tudominio.mx.");
        }

        var resto = url["https://".Length..];
        var fin = resto.IndexOfAny(['/', '?', '#']);
        var autorizado = fin < 0 ? resto : resto[..fin];
        var tramo = fin < 0 ? string.Empty : resto[fin..];
        // Any colon counts as a port, so bracketed IPv6 literals also get the port message.
        if (autorizado.Contains(':'))
        {
            throw new InvalidOperationException(MensajePuerto);
        }

        if (tramo.Contains('?') || tramo.Contains('#'))
        {
            throw new InvalidOperationException("La dirección no lleva consulta ni fragmento (lo que sigue a ? o #).");
        }

        // A lone "/" is the only tail allowed. It is dropped because the result is rebuilt from
        // the host.
        if (tramo.Length > 1)
        {
            throw new InvalidOperationException("La dirección no lleva ruta: escribe solo https://dominio, sin lo que sigue.");
        }

        if (string.IsNullOrEmpty(autorizado) || autorizado.Contains('@') || Uri.CheckHostName(autorizado) == UriHostNameType.Unknown)
        {
            throw new InvalidOperationException("La dirección no es un dominio válido, por ejemplo https://control.tudominio.mx.");
        }

        return "https://" + autorizado.ToLowerInvariant();
    }

    /// <summary>La fila única, traída o nueva si no existía; la nueva se guarda con el siguiente guardado.</summary>
    private async Task<ConfiguracionMcp> FilaAsync(CancellationToken ct)
    {
        var fila = await _db.ConfiguracionesMcp.FirstOrDefaultAsync(c => c.Id == 1, ct);
        if (fila is not null)
        {
            return fila;
        }
        // Every read uses Id 1, so the row is always created with that Id. It stays unsaved until
        // the caller's SaveChangesAsync.
        fila = new ConfiguracionMcp { Id = 1 };
        _db.ConfiguracionesMcp.Add(fila);
        return fila;
    }
}
