using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// El cálculo pesado de la campana: los pendientes del usuario con su severidad,
/// vivas SOLO para él y filtradas por su umbral. Va en CORE:
/// sin Identity ni HTTP — el router pasa solo `usuarioId`.
///
/// La lista va ordenada Alta→Media→Baja y cortada en <see cref="Maximo"/>; la cuenta
/// se calcula antes del corte.
/// </summary>
public sealed class ServicioCampana
{
    // Recién marcada, la campana debe vaciarse: el contador salta en el acto; la
    // vigencia solo acota el «reloj» del lado de quien aún la tiene abierta.
    public static readonly TimeSpan Vigencia = TimeSpan.FromSeconds(60);

    public const int Maximo = 10;

    private readonly AppDbContext _db;
    private readonly IMemoryCache _cache;
    private readonly TimeProvider _reloj;

    public ServicioCampana(AppDbContext db, IMemoryCache cache, TimeProvider reloj)
    {
        _db = db;
        _cache = cache;
        _reloj = reloj;
    }

    private static string Clave(int usuarioId) => "campana:" + usuarioId;

    /// <summary>
    /// La lista de campana de <paramref name="usuarioId"/> (clave en CACHÉ, vigencia
    /// acotada). Ya llega filtrada por su umbral, así que `Total` es la cuenta
    /// que muestra la campana.
    /// </summary>
    public async Task<Campana> ObtenerAsync(int usuarioId, CancellationToken ct)
    {
        if (_cache.TryGetValue<Campana>(Clave(usuarioId), out var enCache) && enCache is not null)
            return enCache;

        var valor = await CalcularAsync(usuarioId, ct);
        // The entry lives for Vigencia (60 s), so newly opened items appear only after expiry,
        // Olvidar or MarcarVistosAsync.
        _cache.Set(Clave(usuarioId), valor, Vigencia);
        return valor;
    }

    /// <summary>
    /// Tira la clave de caché del usuario: la consulta siguiente vuelve a calcular.
    /// </summary>
    public void Olvidar(int usuarioId)
    {
        _cache.Remove(Clave(usuarioId));
    }

    /// <summary>
    /// Sella `AvisosVistosUtc` del usuario y tira la clave de caché, de modo
    /// que la consulta siguiente vuelva a calcular.
    /// </summary>
    public async Task MarcarVistosAsync(int usuarioId, CancellationToken ct)
    {
        var u = await _db.Usuarios.FirstOrDefaultAsync(x => x.Id == usuarioId, ct);
        if (u is not null)
        {
            u.AvisosVistosUtc = _reloj.GetUtcNow().UtcDateTime;
            await _db.SaveChangesAsync(ct);
        }
        // The key is dropped even when the user row is missing, so the next read always
        // recomputes.
        _cache.Remove(Clave(usuarioId));
    }

    // Un pendiente YA mapeado a plano, con lo que la campana necesita.
    private sealed record Fila(
        int Id,
        int EmpresaId,
        string Razon,
        string Motivo,
        string Titulo,
        SeveridadPendiente Severidad,
        DateOnly? Vencimiento,
        DateTime PrimeraVezUtc,
        int? Ejercicio,
        int? Periodo,
        int? ResponsableId);

    private async Task<Campana> CalcularAsync(int usuarioId, CancellationToken ct)
    {
        var hoy = VentanaPendientes.HoyMexico(_reloj);

        var u = await _db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Id == usuarioId, ct);
        // With no user row or no mark yet, desde is DateTime.MinValue, so every installation
        // notice qualifies.
        var desde = u?.AvisosVistosUtc ?? DateTime.MinValue;

        // All unresolved items are loaded and visibility is decided in memory, because Visible
        // uses local functions that the database query cannot run.
        var pendientes = await _db.Pendientes.AsNoTracking()
            .Where(p => p.Estado == EstadoPendiente.Abierto)
            .Select(p => new Fila(
                p.Id, p.EmpresaId, p.Empresa!.RazonSocial, p.Motivo, p.Titulo ?? "",
                p.Severidad, p.Vencimiento, p.PrimeraVezUtc, p.Ejercicio, p.Periodo,
                p.Empresa!.ResponsableId))
            .ToListAsync(ct);

        // When no role is resolved, the user is treated as an operator with an empty team and sees
        // only items they are responsible for.
        var (rol, equipo) = await CatalogoPendientes.ResolverAsync(_db, usuarioId, ct) ?? (RolUsuario.Contador, new HashSet<int>());

        var esAdmin = rol == RolUsuario.Administrador;

        // EL UMBRAL del usuario — acota la CUENTA y la LISTA por igual.
        bool CuentaUmbral(Fila f) => f.Severidad switch
        {
            SeveridadPendiente.Alta => true,                                  // obligatoria
            SeveridadPendiente.Media => u!.AvisosMedia,
            SeveridadPendiente.Baja => u!.AvisosBaja,
            _ => false,
        };

        // Un antes-de-hoy está vencido; el reloj se inyecta.
        bool Vencido(Fila f) => f.Vencimiento is { } d && d < hoy;

        // Lo suyo, según su umbral. Sin responsable: si él es admin, lo ve cuando pasa
        // el umbral o ya venció; si no, nadie. Lo de su equipo, solo lo vencido
        // o de severidad alta.
        bool Visible(Fila f)
        {
            if (f.ResponsableId == usuarioId)
                return CuentaUmbral(f);
            if (f.ResponsableId is null)
                return esAdmin && (CuentaUmbral(f) || Vencido(f));
            // Team items ignore the user's Media and Baja settings: only overdue or Alta items
            // pass.
            return equipo.Contains(f.ResponsableId.Value) && (Vencido(f) || f.Severidad == SeveridadPendiente.Alta);
        }

        var filtrados = pendientes.Where(Visible).ToList();

        // Sorting by the enum value gives Alta→Media→Baja only while those members keep that
        // numeric order.
        static SeveridadPendiente Sev(Fila f) => f.Severidad;
        // Undated items use DateOnly.MaxValue, so they sort after every dated item of the same
        // severity.
        static DateOnly FinRegla(Fila f) => f.Vencimiento ?? DateOnly.MaxValue;

        // Alta→Media→Baja, dentro de cada severidad lo que vence antes (sin vencimiento al
        // final) y el Id como desempate, para que el orden no cambie entre una lectura y otra.
        var orden = filtrados.OrderBy(Sev).ThenBy(FinRegla).ThenBy(f => f.Id).ToList();

        // El título es el `Titulo` del pendiente; si viene vacío, se usa el motivo.
        AvisoCampana ConstruirDirecto(Fila f) =>
            new(f.Id, f.EmpresaId, f.Razon, string.IsNullOrWhiteSpace(f.Titulo) ? f.Motivo : f.Titulo,
                f.Severidad, f.Vencimiento, Vencido(f),
                Ejercicio: f.Ejercicio, Periodo: f.Periodo);

        var avisos = orden.Take(Maximo).Select(ConstruirDirecto).ToList();

        // JAMÁS se mezcla en `Total` ni en `avisos` — son reinstalaciones, MAESTROS no
        // «pendientes». Cuentan las posteriores a la última marca de vistos y las filtra
        // el umbral de severidad del usuario.
        // Los de la instalación no son de una empresa: los acota el rol.
        var instalacion = (await ConsultaPendientesInstalacion.AbiertosAsync(_db, rol, ct))
            .Where(a => a.PrimeraVezUtc > desde)
            .Where(a => a.Severidad == SeveridadPendiente.Alta
                     || (a.Severidad == SeveridadPendiente.Media && u!.AvisosMedia)
                     || (a.Severidad == SeveridadPendiente.Baja && u!.AvisosBaja))
            .OrderBy(a => a.PrimeraVezUtc).ThenBy(a => a.Id)
            .Take(Maximo)
            .ToList();

        // Total is counted before Take(Maximo): with 25 visible items the bell shows 25 but lists
        // only 10.
        return new Campana(filtrados.Count, avisos) { Instalacion = instalacion };
    }
}
