/*
 * Validates what a user enters to set up HTTPS: domain, port and notice email, each returning a
 * Spanish error message or null when the value is accepted. It also decides when a periodic task
 * counts as overdue. The numeric constants set the port range, the maximum file size and the
 * warning thresholds used by these rules.
 */
using System.Text.RegularExpressions;

namespace DescargaXML.Core.Certificados;

public static class ReglasCertificadoHttps
{
    public const int PuertoHttp = 8083;
    public const int PuertoHttpsEstandar = 443;
    public const int PuertoMinimo = 1024;
    public const int PuertoMaximo = 65535;
    public const int TamanoMaximoArchivo = 64 * 1024;
    public const int DiasAvisoVencimiento = 30;
    public const int DiasAltaVencimiento = 7;
    public const int MinutosSinReporte = 30;

    /// <summary>
    /// The whole name is 1 to 253 characters, each label has 1 to 63 characters with no hyphen at
    /// either end, and there is at least one dot. The last label is letters only, so an IP address
    /// never matches. The pattern is lowercase only, so callers lowercase first.
    /// </summary>
    private static readonly Regex DominioValido = new(
        @"^(?=.{1,253}$)([a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$",
        RegexOptions.CultureInvariant);
    private static readonly Regex CorreoValido = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.CultureInvariant);

    public static string? NormalizarDominio(string? dominio)
    {
        // The input is trimmed and lowercased before matching, so " Servidor.Ejemplo.MX " is
        // accepted and returned as "servidor.ejemplo.mx".
        var normalizado = (dominio ?? "").Trim().ToLowerInvariant();
        return normalizado.Length > 0 && DominioValido.IsMatch(normalizado) ? normalizado : null;
    }

    public static string? ErrorDominio(string? dominio)
    {
        if (string.IsNullOrWhiteSpace(dominio))
            return "Escribe el dominio público del servidor, por ejemplo servidor.ejemplo.mx.";
        // Schemes, paths and ports are checked before the regex so the user gets a specific
        // message instead of the generic invalid-domain one.
        if (dominio.Contains("://") || dominio.Contains('/') || dominio.Contains(':'))
            return "Escribe solo el dominio, sin http://, sin puerto y sin rutas.";
        return NormalizarDominio(dominio) is null
            ? "El dominio no es válido. Usa un nombre como servidor.ejemplo.mx (no una dirección IP)."
            : null;
    }

    public static string? ErrorPuerto(int puerto, IEnumerable<int> ocupados)
    {
        // 443 is the only port accepted below 1024. For example, 80 is rejected and 8443 passes
        // this range check.
        if (puerto != PuertoHttpsEstandar && puerto is < PuertoMinimo or > PuertoMaximo)
            return $"El puerto debe ser {PuertoHttpsEstandar} o estar entre {PuertoMinimo} y {PuertoMaximo}.";
        if (puerto == PuertoHttp)
            return $"El puerto {PuertoHttp} lo usa Control Agent para la red local. Elige otro para HTTPS.";
        return ocupados.Contains(puerto)
            ? $"El puerto {puerto} ya lo usa otro programa o sitio de este servidor. Elige otro."
            : null;
    }

    /// <summary>
    /// Splits a comma list into ports. NumberStyles.None rejects signs and other symbols, so a bad
    /// entry becomes -1; it is then dropped along with 0. For example, "443, x, -5, 8080" gives
    /// [443, 8080]. Values above 65535 are kept.
    /// </summary>
    public static IReadOnlyList<int> PuertosDe(string? texto) =>
        (texto ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1)
            .Where(n => n > 0)
            .ToList();

    public static string? ErrorCorreo(string? correo)
    {
        var normalizado = (correo ?? "").Trim();
        if (normalizado.Length == 0)
            return "Escribe un correo para los avisos de Let's Encrypt.";
        // A trimmed length over 254 is rejected even when it matches the pattern.
        return normalizado.Length <= 254 && CorreoValido.IsMatch(normalizado)
            ? null
            : "El correo no es válido.";
    }

    /// <summary>
    /// A missing last check counts as overdue. The comparison is strict, so exactly 30 minutes
    /// since the last check is still on time.
    /// </summary>
    public static bool TareaSinReportar(DateTime? ultimaRevisionUtc, DateTime ahoraUtc) =>
        ultimaRevisionUtc is not { } ultima || ahoraUtc - ultima > TimeSpan.FromMinutes(MinutosSinReporte);
}

public sealed record EstadoModo(bool Disponible, string Motivo);
