namespace Pelterio.Actualizaciones.Cliente.Equipo;

using Pelterio.Actualizaciones.Cliente.Contrato;

/// <summary>Configuración del equipo que dejan los instaladores (actualizador.json). Las rutas se fijan al instalar: esto no se descarga.</summary>
public sealed record ConfiguracionActualizador(string CarpetaSitio, string Sitio, string AppPool, int Puerto, string UrlServidor, string CarpetaServicio = ConfiguracionActualizador.DefectoCarpetaServicio, string CarpetaAplicador = ConfiguracionActualizador.DefectoCarpetaAplicador, string CarpetaNavegador = ConfiguracionActualizador.DefectoCarpetaNavegador, string NombreServicio = ConfiguracionActualizador.DefectoNombreServicio, string CarpetaCertificados = ConfiguracionActualizador.DefectoCarpetaCertificados)
{
    /// <summary>Dónde vive el Control Actualizador de un equipo de cliente; debe coincidir con las rutas del instalador.</summary>
    public const string DefectoCarpetaServicio = @"C:\Program Files\PelterioControlAgent\Actualizador\servicio";
    public const string DefectoCarpetaAplicador = @"C:\Program Files\PelterioControlAgent\Actualizador\aplicador";
    public const string DefectoCarpetaNavegador = @"C:\ProgramData\XMLAgent\navegador";
    public const string DefectoNombreServicio = "PelterioControlAgent Actualizador";
    public const string DefectoCarpetaCertificados = @"C:\Program Files\PelterioControlAgent\Certificados";

    /// <summary>Raíz de cada zona instalable para bloquear la ruta del archivo a ella</summary>
    public IReadOnlyDictionary<DestinoArchivo, string> Raices() => new Dictionary<DestinoArchivo, string>
    {
        [DestinoArchivo.Sitio] = CarpetaSitio,
        [DestinoArchivo.Servicio] = CarpetaServicio,
        [DestinoArchivo.Aplicador] = CarpetaAplicador,
        [DestinoArchivo.Navegador] = CarpetaNavegador,
        [DestinoArchivo.Certificados] = CarpetaCertificados,
    };

    /// <summary>
    /// Las rutas del sitio se exigen; las de servicio, aplicador, navegador y certificados
    /// y el nombre del servicio son opcionales y toman su valor por defecto.
    /// </summary>
    public static ConfiguracionActualizador Leer(string ruta)
    {
        // A null result from the reader is reported as a missing actualizador.json.
        ConfiguracionActualizador c = ArchivoJson.Leer<ConfiguracionActualizador>(ruta)
            ?? throw new FileNotFoundException("Falta actualizador.json.", ruta);

        // Required fields are checked before any defaults are filled in; a whitespace-only value
        // counts as missing and stops the read.
        Exigir(c.CarpetaSitio, nameof(CarpetaSitio), ruta);
        Exigir(c.Sitio, nameof(Sitio), ruta);
        Exigir(c.AppPool, nameof(AppPool), ruta);
        Exigir(c.UrlServidor, nameof(UrlServidor), ruta);
        // Zero and negatives fail as well; the valid range is 1 to 65535, so one message covers
        // both a zero port and one out of range.
        if (c.Puerto is < 1 or > 65535)
            throw new InvalidDataException($"actualizador.json ({ruta}): falta Puerto o es inválido ({c.Puerto}).");

        // Optional fields that come back null, empty or whitespace take their defaults here rather
        // than failing; `with` returns a new record, so the one read is not changed.
        return c with
        {
            CarpetaServicio = Opcional(c.CarpetaServicio, DefectoCarpetaServicio),
            CarpetaAplicador = Opcional(c.CarpetaAplicador, DefectoCarpetaAplicador),
            CarpetaNavegador = Opcional(c.CarpetaNavegador, DefectoCarpetaNavegador),
            NombreServicio = Opcional(c.NombreServicio, DefectoNombreServicio),
            CarpetaCertificados = Opcional(c.CarpetaCertificados, DefectoCarpetaCertificados),
        };
    }

    private static void Exigir(string valor, string campo, string ruta)
    {
        if (string.IsNullOrWhiteSpace(valor))
            throw new InvalidDataException($"actualizador.json ({ruta}): falta el campo {campo}.");
    }

    /// <summary>
    /// Whitespace counts as empty, so "  " becomes the default; any other value is kept untouched.
    /// </summary>
    private static string Opcional(string valor, string defecto) => string.IsNullOrWhiteSpace(valor) ? defecto : valor;
}
