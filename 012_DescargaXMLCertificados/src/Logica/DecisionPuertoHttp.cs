using DescargaXML.Certificados.Infraestructura;

namespace DescargaXML.Certificados.Logica;

/// <summary>
/// El puerto HTTP del sitio que responde en http://localhost:&lt;puerto&gt;, que es por donde el
/// Agente y el actualizador lo prueban.
/// </summary>
public static class DecisionPuertoHttp
{
    /// <summary>
    /// Entre los enlaces HTTP que contestan en localhost (cualquier IP o la de loopback, sin nombre
    /// de host o con "localhost"), el guardado gana si está; si no, el primero que da IIS. Null si
    /// ninguno contesta en localhost.
    /// </summary>
    public static int? Elegir(int guardado, IReadOnlyList<BindingHttp> bindings)
    {
        List<int> locales = [.. bindings.Where(RespondeEnLocalhost).Select(b => b.Puerto)];
        if (locales.Count == 0)
            return null;
        return locales.Contains(guardado) ? guardado : locales[0];
    }

    private static bool RespondeEnLocalhost(BindingHttp b)
        => b.Ip is "*" or "127.0.0.1" or "[::1]"
           && (b.Host.Length == 0 || string.Equals(b.Host, "localhost", StringComparison.OrdinalIgnoreCase));
}
