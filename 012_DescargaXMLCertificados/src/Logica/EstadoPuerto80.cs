using DescargaXML.Certificados.Infraestructura;

namespace DescargaXML.Certificados.Logica;

/// <summary>
/// Si el puerto 80 le estorba a Let's Encrypt: win-acme valida a través de HTTP.sys, así que lo que
/// escucha HTTP.sys (IIS incluido) se comparte; solo otro programa lo ocupa.
/// </summary>
public static class EstadoPuerto80
{
    /// <summary>Lo ocupa un proceso que no es HTTP.sys; nadie escuchando (null) cuenta como libre.</summary>
    public static bool Ocupado(int? pid) => pid is { } p && p != ConstantesCertificados.PidHttpSys;

    /// <summary>
    /// Quién usa el puerto, para mostrarlo: "HTTP.sys" cuando lo atiende el sistema sin un sitio de
    /// IIS, el sitio cuando lo tiene uno, o el proceso. Null si nadie lo usa.
    /// </summary>
    public static string? Quien(int? pid, string? proceso, string? sitio, bool enEscucha)
    {
        if (pid == ConstantesCertificados.PidHttpSys)
            return sitio is null ? "HTTP.sys" : $"el sitio {sitio} de IIS";
        if (pid is { } p)
            return proceso is null ? $"el proceso {p}" : $"{proceso} (PID {p})";
        if (enEscucha)
            return sitio is null ? "otro programa" : $"el sitio {sitio} de IIS";
        return null;
    }
}
