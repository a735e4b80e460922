using System.Text.RegularExpressions;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Lo que el asistente lleva capturado mientras corre: las decisiones de cada pantalla,
/// el puerto del sitio, la llave y el resultado. Es la memoria del
/// asistente; las pantallas leen y escriben aquí. Inmutable no es: se va armando.
/// </summary>
public sealed class EstadoAsistente
{
    /// <summary>Nunca se oculta un secreto más corto como texto suelto: "sa" o "a" borrarían medio texto.</summary>
    private const int LargoMinimoSecreto = 6;

    /// <summary>
    /// Secrets added while the wizard runs, such as the password read from a connection string.
    /// RegistrarSecreto keeps this list free of duplicates and empty entries, and Ocultar hides
    /// them after the fixed fields.
    /// </summary>
    private readonly List<string> _secretosExtra = new();

    /// <summary>Lo decide la primera pantalla y gobierna el resto del recorrido.</summary>
    public AccionAsistente Accion { get; set; }

    /// <summary>Dónde quedó instalada la aplicación.</summary>
    public string? CarpetaInstalada { get; set; }

    /// <summary>Qué instalación se eligió para quitar.</summary>
    public string? SitioADesinstalar { get; set; }

    public bool LlaveExiste { get; set; }

    /// <summary>Lo que se decidió antes de quitar, y lo que pasó.</summary>
    public PlanDesinstalacion? Desinstalacion { get; set; }

    public ResultadoDesinstalacion? ResultadoDesinstalacion { get; set; }

    /// <summary>El camino feliz nunca muestra el error; lo lee la pantalla "No se pudo terminar".</summary>
    public string? Error { get; set; }

    /// <summary>Servidor de SQL Server.</summary>
    public string Servidor { get; set; } = "";

    /// <summary>Usuario de SQL Server.</summary>
    public string UsuarioSql { get; set; } = "sa";

    /// <summary>Contraseña de SQL Server.</summary>
    public string PasswordSql { get; set; } = "";

    /// <summary>La base que se creará o usará.</summary>
    public string Base { get; set; } = "PelterioXmlAgent";

    /// <summary>Nombre del sitio en IIS.</summary>
    public string Sitio { get; set; } = "PelterioXmlAgent";

    /// <summary>Carpeta donde se instalará el sitio.</summary>
    public string Carpeta { get; set; } = ValidacionInstalacion.CarpetaPorDefecto("PelterioXmlAgent");

    /// <summary>URL de ADD.</summary>
    public string UrlAdd { get; set; } = "http://127.0.0.1:9080/dalriren";

    /// <summary>Usuario inicial.</summary>
    public string UsuarioInicial { get; set; } = "admin";

    /// <summary>Contraseña del usuario inicial.</summary>
    public string PasswordInicial { get; set; } = "";

    public IReadOnlyList<SecretoBase> SecretosBase { get; set; } = Array.Empty<SecretoBase>();

    /// <summary>Puerto del sitio, ya decidido.</summary>
    public int? Puerto { get; set; }

    /// <summary>Dirección para abrir el sitio al terminar.</summary>
    public string DireccionAcceso { get; set; } = "";

    /// <summary>Avisos de la ejecución, para el resumen.</summary>
    public List<string> AvisosEjecucion { get; } = new();

    public string? AvisoAdd { get; set; }

    public string? AvisoBase { get; set; }

    /// <summary>Si IIS ya estaba corriendo antes de esta instalación.</summary>
    public bool IisYaActivo { get; set; }

    public ReinicioIis? Reinicio { get; set; }

    public PlanReparacion? Reparacion { get; set; }

    public PlanActualizacion? Actualizacion { get; set; }

    public PlanRestablecimiento? Restablecimiento { get; set; }

    public PlanCorreccionLlave? CorreccionLlave { get; set; }

    public ResultadoCorreccionLlave? ResultadoCorreccion { get; set; }

    public bool BorrarDatos { get; set; }

    /// <summary>A dónde se mudan los archivos que se dan de baja.</summary>
    public string CarpetaRespaldo { get; set; } = "";

    /// <summary>La llave que capturó el usuario, o null si no hubo que capturarla.</summary>
    public string? LlaveCapturada { get; set; }

    /// <summary>La base no tenía llave maestra de origen.</summary>
    public bool SinLlaveOriginal { get; set; }

    public bool PideLlave { get; set; }

    public bool LlaveCambiara { get; set; }

    public string? AvisoLlave { get; set; }

    /// <summary>
    /// La llave maestra recién generada, si esta instalación creó una. La pantalla
    /// <see cref="Pantallas.LlaveMaestraViewModel"/> la muestra.
    /// </summary>
    public string? LlaveNueva { get; set; }

    /// <summary>Lo que la ejecución dejó hecho.</summary>
    public ResultadoEjecucion? Resultado { get; set; }

    /// <summary>
    /// Replaces every known secret in the text with "•••". The current values are read on each
    /// call, so a password typed after the log started is still hidden in later lines. Null or
    /// empty secrets are skipped.
    /// </summary>
    public string Ocultar(string texto)
    {
        // Los secretos largos se reemplazan donde salgan. Los cortos ("sa", "a") solo
        // cuando no tienen letras ni dígitos a los lados: borrarlos donde salgan
        // borraría medio texto.
        foreach (string secreto in new[] { PasswordSql, PasswordInicial, LlaveNueva, LlaveCapturada }.Concat(_secretosExtra))
        {
            if (string.IsNullOrEmpty(secreto))
            {
                continue;
            }

            // Six characters or more are replaced anywhere in the text. A shorter one is replaced
            // only when no letter or digit touches it. For example, "ab" turns "ab-x" into "•••-x"
            // but leaves "cab" as it is.
            texto = secreto.Length >= LargoMinimoSecreto
                ? texto.Replace(secreto, "•••")
                : Regex.Replace(
                    texto,
                    @"(?<![\p{L}\p{N}])" + Regex.Escape(secreto) + @"(?![\p{L}\p{N}])",
                    "•••");
        }

        return texto;
    }

    /// <summary>
    /// Registra como secreto la contraseña de una cadena de conexión. Una cadena que no
    /// se puede leer se ignora.
    /// </summary>
    public void RegistrarSecretoDeCadena(string cadenaConexion)
    {
        // SqlConnectionStringBuilder throws ArgumentException on a malformed string, and only that
        // exception is swallowed here. A string with no password yields an empty one, which
        // RegistrarSecreto ignores.
        try
        {
            RegistrarSecreto(new SqlConnectionStringBuilder(cadenaConexion).Password);
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// A null or empty secret is ignored. A repeated secret is stored only once.
    /// </summary>
    public void RegistrarSecreto(string? secreto)
    {
        if (!string.IsNullOrEmpty(secreto) && !_secretosExtra.Contains(secreto))
        {
            _secretosExtra.Add(secreto);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException until Puerto has been decided, so call it only after the
    /// port is chosen. The values are read at the moment of the call.
    /// </summary>
    public DatosInstalacion Datos() =>
        new(
            Servidor,
            UsuarioSql,
            PasswordSql,
            Base,
            Sitio,
            Carpeta,
            Puerto ?? throw new InvalidOperationException("Falta el puerto."),
            UrlAdd,
            UsuarioInicial,
            PasswordInicial,
            DireccionAcceso);

    /// <summary>
    /// Shows only the action, site and server. No password or key goes into it.
    /// </summary>
    public override string ToString() => $"EstadoAsistente({Accion}, sitio {Sitio}, servidor {Servidor})";
}
