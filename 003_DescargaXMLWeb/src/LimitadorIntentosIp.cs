/*
 * Counts failed logins per remote IP in IMemoryCache. Twenty failures within a 15-minute window
 * block the IP for 15 minutes. Null and local addresses are never counted or blocked. One lock
 * serializes all reads and the read-modify-write of the mutable Estado objects stored in the
 * cache.
 */
using System.Net;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Web;

public sealed class LimitadorIntentosIp
{
    public const int MaximoFallos = 20;
    public static readonly TimeSpan Ventana = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan Bloqueo = TimeSpan.FromMinutes(15);

    IMemoryCache _cache;
    TimeProvider _reloj;
    readonly object _candado;

    public LimitadorIntentosIp(IMemoryCache cache, TimeProvider reloj)
    {
        _cache = cache;
        _reloj = reloj;
        _candado = new();
    }

    public bool EstaBloqueada(IPAddress? ip)
    {
        if (ip is null || RedLocal.Es(ip)) return false;
        var ahora = _reloj.GetUtcNow();
        lock (_candado)
            return _cache.TryGetValue(Clave(ip), out Estado? estado) && estado!.BloqueadaHasta is { } hasta && hasta > ahora;
    }

    // Una IP ya bloqueada no extiende su castigo con intentos que no llegaron a evaluarse.
    public bool RegistrarFallo(IPAddress? ip)
    {
        if (ip is null || RedLocal.Es(ip)) return false;
        var ahora = _reloj.GetUtcNow();
        lock (_candado)
        {
            var clave = Clave(ip);
            Estado estado = _cache.TryGetValue(clave, out Estado? guardado) ? guardado! : new();
            if (estado.BloqueadaHasta is { } hasta && hasta > ahora) return false;

            // The window is fixed from the first failure, not sliding. A fresh Estado has a
            // default VenceUtc, so it always starts a window here.
            if (estado.VenceUtc <= ahora)
            {
                estado.Fallos = 0;
                estado.VenceUtc = ahora + Ventana;
                estado.BloqueadaHasta = null;
            }

            estado.Fallos++;
            // Example: the 20th failure sets the block to now + 15 minutes and clears the count,
            // while failures during the block return at the earlier check without counting.
            var bloqueada = estado.Fallos >= MaximoFallos;
            if (bloqueada)
            {
                estado.BloqueadaHasta = ahora + Bloqueo;
                estado.Fallos = 0;
            }

            // The entry lives until the later of window end and block end, so eviction cannot lift
            // a block early.
            var vence = estado.BloqueadaHasta is { } castigo && castigo > estado.VenceUtc ? castigo : estado.VenceUtc;
            _cache.Set(clave, estado, vence - ahora);
            return bloqueada;
        }
    }

    static string Clave(IPAddress ip) => $"login-ip:{ip}";

    sealed class Estado
    {
        public int Fallos { get; set; }
        public DateTimeOffset VenceUtc { get; set; }
        public DateTimeOffset? BloqueadaHasta { get; set; }
    }
}
