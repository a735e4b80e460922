using System.Net;
using System.Net.Sockets;

namespace DescargaXML.Web;

// Dice si una dirección es de la propia máquina o de la red local.
public static class RedLocal
{
    /// <summary>
    /// With no remote address the request is not treated as local, so it still goes through the
    /// redirect check.
    /// </summary>
    public static bool Es(IPAddress? ip)
    {
        if (ip is null)
        {
            return false;
        }

        // Kestrel entrega las IPv4 envueltas en IPv6 (::ffff:127.0.0.1) a las peticiones
        // IPv4, y sin desenvolverlo el loopback y el rango privado no se reconocen.
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        byte[] b = ip.GetAddressBytes();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // The private ranges 10/8, 172.16/12 and 192.168/16, plus link-local 169.254/16.
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 169 && b[1] == 254);
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // fe80::/10 (enlace) y fc00::/7 (privado).
            return (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) || (b[0] & 0xFE) == 0xFC;
        }

        // Any other address family is not treated as local.
        return false;
    }
}
