/*
 * Maps each report code to the Spanish text the user sees. Mensaje joins a code and its text into
 * one line. EsConocido lets callers such as FalloAplicacion reject a code that has no text before
 * they use it.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>
/// Códigos de reporte con el mensaje que ve el usuario.
/// </summary>
public static class CodigosReporte
{
    /// <summary>
    /// These strings are the codes stored and reported. ComprobacionesPrevias returns the first
    /// three when a version is postponed.
    /// </summary>
    public const string SqlSinPermisos = "sql-sin-permisos";
    public const string SqlSinCarpetaRespaldo = "sql-sin-carpeta-respaldo";
    public const string EspacioInsuficiente = "espacio-insuficiente";
    public const string RespaldoBase = "respaldo-base";
    public const string RespaldoArchivos = "respaldo-archivos";
    public const string Reemplazo = "reemplazo";
    public const string PasoEspecial = "paso-especial";
    public const string NavegadorOcupado = "navegador-ocupado";
    public const string CertificadosOcupado = "certificados-ocupado";
    public const string SitioNoResponde = "sitio-no-responde";
    public const string Restauracion = "restauracion";
    public const string ManifiestoInvalido = "manifiesto-invalido";
    public const string ArchivoCorrupto = "archivo-corrupto";
    public const string SinRed = "sin-red";
    public const string ComprobacionPrevia = "comprobacion-previa";
    public const string Interrumpido = "interrumpido";
    public const string JobsEnCurso = "jobs-en-curso";

    /// <summary>
    /// Every constant declared above has an entry here. Mensaje relies on this, because the indexer
    /// throws KeyNotFoundException for a missing key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Textos = new Dictionary<string, string>
    {
        [ComprobacionPrevia] = "No se pudieron completar las comprobaciones previas; no se cambió nada.",
        [Interrumpido] = "El Aplicador se interrumpió durante la aplicación.",
        [JobsEnCurso] = "Hay procesos en curso; se intentará en el siguiente ciclo.",
        [SqlSinPermisos] = "El login de la base no tiene el rol sysadmin.",
        [SqlSinCarpetaRespaldo] = "La instancia de SQL Server no tiene carpeta de respaldos predeterminada.",
        [EspacioInsuficiente] = "No hay espacio libre suficiente para aplicar la versión.",
        [RespaldoBase] = "No se pudo respaldar la base de datos; no se cambió nada.",
        [RespaldoArchivos] = "No se pudieron respaldar los archivos de la versión anterior.",
        [Reemplazo] = "No se pudieron reemplazar los archivos de la aplicación.",
        [PasoEspecial] = "Un paso especial de la versión no terminó correctamente.",
        [NavegadorOcupado] = "El navegador de la aplicación seguía en uso y no se pudo cerrar.",
        [CertificadosOcupado] = "La herramienta de certificados seguía en uso y no se pudo cerrar.",
        [SitioNoResponde] = "El sitio no respondió al iniciar la versión.",
        [Restauracion] = "La restauración de la versión anterior no se completó; requiere atención manual.",
        [ManifiestoInvalido] = "El manifiesto de la versión no es válido.",
        [ArchivoCorrupto] = "Un archivo de la versión no coincide con su SHA-256.",
        [SinRed] = "No hubo conexión con el servidor de actualizaciones.",
    };

    /// <summary>Mensaje para el DCAL: el código y el mensaje juntos.</summary>
    public static string Mensaje(string codigo) => $"{codigo}: {Textos[codigo]}";

    /// <summary>
    /// The default dictionary comparer makes this an exact, case-sensitive match. For example,
    /// "Sin-Red" is not known, but "sin-red" is.
    /// </summary>
    public static bool EsConocido(string codigo) => Textos.ContainsKey(codigo);
}
