/*
 * Reads the text that system commands report and turns it into plain values. The sources are an
 * XML list of SITE elements, each with a SITE.NAME and a comma-separated bindings attribute, the
 * output of a path query, a certificate-binding listing and netstat output. Each XML method parses
 * the whole document again and splits bindings through Bindings. The only shared state is the two
 * compiled regular expressions, so the methods can be called in any order.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DescargaXML.Certificados.Infraestructura;

// Lectura de lo que el sistema informa: la salida de los comandos se lee aquí, donde se
// prueba sin IIS.
public static class AnalisisSistema
{
    public static IReadOnlyList<BindingHttps> BindingsHttps(string xml, string sitio)
    {
        List<BindingHttps> encontrados = [];
        foreach (XElement su in XDocument.Parse(xml).Descendants("SITE")
            .Where(s => string.Equals((string?)s.Attribute("SITE.NAME"), sitio, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (string binding in Bindings(su))
            {
                if (!binding.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] partes = binding.Split(':');
                if (partes.Length >= 3 && int.TryParse(partes[1], out int puerto) && partes[2].Length > 0)
                    encontrados.Add(new BindingHttps(puerto, partes[2].ToLowerInvariant()));
            }
        }
        return encontrados;
    }

    // Los enlaces http del sitio.
    public static IReadOnlyList<BindingHttp> BindingsHttp(string xml, string sitio)
    {
        List<BindingHttp> encontrados = [];
        foreach (XElement su in XDocument.Parse(xml).Descendants("SITE")
            .Where(s => string.Equals((string?)s.Attribute("SITE.NAME"), sitio, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (string binding in Bindings(su))
            {
                int barra = binding.IndexOf('/');
                if (barra < 0 || !string.Equals(binding[..barra], "http", StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] partes = binding[(barra + 1)..].Split(':');
                if (partes.Length == 3 && int.TryParse(partes[1], out int puerto))
                    encontrados.Add(new BindingHttp(partes[0].Trim(), puerto, partes[2].Trim().ToLowerInvariant()));
            }
        }
        return encontrados;
    }

    /// <summary>
    /// Builds a map from each port to a site name across every site, using the second ':' part as
    /// the port.
    /// </summary>
    public static IReadOnlyDictionary<int, string> PuertosDeSitios(string xml)
    {
        // El primero gana: el primer sitio enlazado a un puerto lo conserva.
        Dictionary<int, string> porPuerto = [];
        foreach (XElement site in XDocument.Parse(xml).Descendants("SITE"))
        {
            string? nombre = (string?)site.Attribute("SITE.NAME");
            if (nombre is null)
                continue;
            foreach (string binding in Bindings(site))
            {
                // The "http" prefix also matches "https" bindings, so both protocols claim ports.
                if (!binding.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] partes = binding.Split(':');
                if (partes.Length >= 2 && int.TryParse(partes[1], out int puerto))
                    porPuerto.TryAdd(puerto, nombre);
            }
        }
        return porPuerto;
    }

    /// <summary>
    /// Keeps document order and any duplicates, and skips sites with a missing or empty name.
    /// </summary>
    public static IReadOnlyList<string> NombresSitios(string xml)
        => [.. XDocument.Parse(xml).Descendants("SITE")
            .Select(s => (string?)s.Attribute("SITE.NAME"))
            .Where(n => !string.IsNullOrEmpty(n)).Select(n => n!)];

    // Si la salida no es una ruta absoluta, no se usa como raíz del sitio.
    public static string? RutaFisica(string salida)
    {
        string ruta = salida.Trim();
        if (ruta.Length == 0)
            return null;
        // Environment variables are expanded before the rooted check, so a value like
        // "%SystemDrive%\inetpub" can pass.
        ruta = Environment.ExpandEnvironmentVariables(ruta);
        return Path.IsPathRooted(ruta) ? ruta : null;
    }

    public static string? HuellaDeSslCert(string salida)
    {
        // Takes the first 40-hex-digit value after "Certificate Hash :" and uppercases it, or
        // returns null when there is none.
        Match m = HuellaSslCert.Match(salida);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    // El PID del proceso que escucha en el puerto, según la salida de netstat.
    public static int? PidEscuchando(string netstat, int puerto)
    {
        // Lines are matched one at a time because of Multiline. The greedy \S* backtracks to the
        // last ':', so a local address like "[::]:443" yields port 443. The PID comes from the
        // first LISTENING line on that port.
        foreach (Match m in EscuchaNetstat.Matches(netstat))
        {
            if (int.TryParse(m.Groups[1].Value, out int p) && p == puerto
                && int.TryParse(m.Groups[2].Value, out int pid))
                return pid;
        }
        return null;
    }

    /// <summary>
    /// A missing attribute gives no bindings, and entries are trimmed with empty ones dropped.
    /// </summary>
    private static IEnumerable<string> Bindings(XElement site)
        => ((string?)site.Attribute("bindings") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static readonly Regex HuellaSslCert = new(
        @"Certificate Hash\s*:\s*([0-9A-Fa-f]{40})",
        RegexOptions.CultureInvariant);

    private static readonly Regex EscuchaNetstat = new(
        @"^\s*TCP\s+\S*:(\d+)\s+\S+\s+LISTENING\s+(\d+)\s*$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
