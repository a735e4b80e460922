using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>Datos de la tarjeta en Programas y características, para que el cliente lo desinstale.</summary>
public sealed record DatosEntradaDesinstalacion(string Sitio, string Version, string CarpetaSitio, string CarpetaInstalador, long TamanoKb);

/// <summary>
/// Tarjetas en Programas y características de un equipo: una por sitio.
/// </summary>
public static class EntradaDesinstalacion
{
    public const string Prefijo = "PelterioControlAgent_";

    public const string NombreEjecutable = "Instalar.exe";

    /// <summary>Editor publicado en la tarjeta Programas y características del cliente.</summary>
    public const string Editor = "Editorial Ejemplo";

    public const string RutaIcono = @"C:\ProgramData\PelterioControlAgent\control-agent.ico";

    /// <summary>Dónde vive Instalar.exe en un equipo real.</summary>
    public const string DefectoCarpetaInstalador = @"C:\Program Files\PelterioControlAgent\Instalador";

    /// <summary>Carpetas con datos del cliente que no cuentan en el tamaño del sitio.</summary>
    private static readonly HashSet<string> DatosCliente = new(StringComparer.OrdinalIgnoreCase)
    {
        "almacen", "exportaciones-temp", "cargas-temp", "logs", "diagnostico-portal",
    };

    /// <summary>
    /// SitiosRegistrados strips this same prefix to get the site back, so both must stay in step.
    /// </summary>
    public static string Clave(string sitio) => Prefijo + sitio;

    /// <summary>El comando que da la tarjeta Programas y características.</summary>
    public static string LineaDesinstalar(string carpetaInstalador, string sitio) =>
        $@"""{Path.Combine(carpetaInstalador, NombreEjecutable)}"" --desinstalar --sitio ""{sitio}""";

    /// <summary>
    /// Escribe o actualiza la tarjeta. Conserva el InstallDate de una entrada
    /// ya existente: si una actualización de contenido volviera a llamar a esto,
    /// el programa pasaría a parecer instalado hoy y el cliente dejaría de
    /// saber cuándo se puso.
    /// </summary>
    public static void Registrar(IRegistroDesinstalacion registro, DatosEntradaDesinstalacion d, DateTime hoy)
    {
        string clave = Clave(d.Sitio);

        IReadOnlyDictionary<string, object?>? anterior = registro.Leer(clave);
        // Only a string InstallDate is kept; a missing or non-string value is replaced by today as
        // yyyyMMdd.
        string fecha = anterior?.GetValueOrDefault("InstallDate") as string ?? hoy.ToString("yyyyMMdd");

        // The card is written whole each time; EstimatedSize is capped at int.MaxValue kilobytes
        // so the cast cannot wrap to a negative size.
        registro.Escribir(clave, new Dictionary<string, object?>
        {
            ["DisplayName"] = $"Control Agent ({d.Sitio})",
            ["Publisher"] = Editor,
            ["DisplayVersion"] = d.Version,
            ["DisplayIcon"] = RutaIcono,
            ["InstallLocation"] = d.CarpetaSitio,
            ["UninstallString"] = LineaDesinstalar(d.CarpetaInstalador, d.Sitio),
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
            ["EstimatedSize"] = (int)Math.Min(d.TamanoKb, int.MaxValue),
            ["InstallDate"] = fecha,
        });
    }

    /// <summary>
    /// Solo la versión mostrada y el tamaño; el resto, igual. Devuelve false
    /// si no hay tarjeta que actualizar.
    /// </summary>
    public static bool ActualizarVersion(IRegistroDesinstalacion registro, string sitio, string version, long tamanoKb)
    {
        string clave = Clave(sitio);
        IReadOnlyDictionary<string, object?>? anterior = registro.Leer(clave);
        // Nothing is written when there is no card.
        if (anterior == null)
            return false;

        // The copy is case-insensitive, so both names overwrite the existing values whatever their
        // casing instead of adding a second entry; every other value is written back as read.
        Dictionary<string, object?> entrada = new(anterior, StringComparer.OrdinalIgnoreCase)
        {
            ["DisplayVersion"] = version,
            ["EstimatedSize"] = (int)Math.Min(tamanoKb, int.MaxValue),
        };
        registro.Escribir(clave, entrada);
        return true;
    }

    public static void Quitar(IRegistroDesinstalacion registro, string sitio)
        => registro.Borrar(Clave(sitio));

    /// <summary>La carpeta del sitio que guarda su tarjeta, o null si no la hay.</summary>
    public static string? CarpetaSitioRegistrada(IRegistroDesinstalacion registro, string sitio)
    {
        IReadOnlyDictionary<string, object?>? entrada = registro.Leer(Clave(sitio));
        // An InstallLocation that is not a string gives null, the same as no card.
        return entrada?.GetValueOrDefault("InstallLocation") as string;
    }

    /// <summary>Los sitios que tienen tarjeta en el equipo.</summary>
    public static IReadOnlyList<string> SitiosRegistrados(IRegistroDesinstalacion registro) =>
        registro.Claves()
            .Where(c => c.StartsWith(Prefijo, StringComparison.OrdinalIgnoreCase) && c.Length > Prefijo.Length)
            .Select(c => c.Substring(Prefijo.Length))
            .ToList();

    /// <summary>Cuánto ocupa en kilobytes el sitio, sin contar los datos del cliente que dejaría intactos.</summary>
    public static long TamanoKb(string carpetaSitio)
    {
        // A missing site folder reports 0 instead of throwing.
        if (!Directory.Exists(carpetaSitio))
            return 0;

        long bytes = 0;
        foreach (string archivo in Directory.EnumerateFiles(carpetaSitio))
            bytes += new FileInfo(archivo).Length;

        foreach (string carpeta in Directory.EnumerateDirectories(carpetaSitio))
        {
            // Only direct subfolders are matched by name; a folder with one of these names deeper
            // down is still counted.
            if (DatosCliente.Contains(Path.GetFileName(carpeta)))
                continue;
            foreach (string archivo in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
                bytes += new FileInfo(archivo).Length;
        }
        // Rounds up to whole kilobytes: 1 byte gives 1, 1024 gives 1, 1025 gives 2.
        return (bytes + 1023) / 1024;
    }
}
