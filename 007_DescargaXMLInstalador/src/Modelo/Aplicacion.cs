using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Las fases que reporta cada operación del instalador, para que la interfaz avance
/// los indicadores conforme ocurren.
/// </summary>
public static class FasesEjecucion
{
    // Fases de la instalación: qué ocurre en cada una de las diez.
    public const int Requisitos = 0, Archivos = 1, Iis = 2, Navegador = 3, Firewall = 4,
        Base = 5, Usuario = 6, Arranque = 7, Actualizador = 8, Certificados = 9;

    // Fases de la actualización.
    public const int ActRequisitos = 0, ActRespaldo = 1, ActDetener = 2, ActArchivos = 3,
        ActNavegador = 4, ActBase = 5, ActArranque = 6, ActActualizador = 7, ActCertificados = 8;

    // Fases de la corrección de la llave.
    public const int CorrigeComprobar = 0, CorrigeRespaldo = 1, CorrigeCifrar = 2, CorrigeFijar = 3, CorrigeReiniciar = 4;

    /// <summary>
    /// The uninstall steps are indexes into Desinstalar. Each value must match the position of its
    /// label.
    /// </summary>
    public const int DesRespaldo = 0, DesSitio = 1, DesActualizador = 2, DesArchivos = 3,
        DesComunes = 4, DesDatos = 5;

    // Los rótulos de cada plan, para mostrar los indicadores.
    public static readonly IReadOnlyList<string> Instalar =
    [
        "Requisitos (IIS y .NET 10)", "Archivos de Control Agent", "Sitio de IIS y permisos", "Navegador del portal SAT", "Firewall de Windows",
        "Base de datos", "Usuario inicial", "Arranque", "Servicio de actualización", "Certificados HTTPS",
    ];

    /// <summary>
    /// These nine labels follow the Act* constants. ActRequisitos is 0 and ActCertificados is 8, so
    /// reordering one without the other mislabels the indicators.
    /// </summary>
    public static readonly IReadOnlyList<string> Actualizar =
    [
        "Requisitos (IIS y .NET 10)", "Respaldo de la base", "Detener Control Agent", "Archivos de la versión nueva", "Navegador del portal SAT",
        "Base de datos", "Arranque", "Servicio de actualización", "Certificados HTTPS",
    ];

    /// <summary>
    /// The positions here match CorrigeComprobar through CorrigeReiniciar, 0 to 4.
    /// </summary>
    public static readonly IReadOnlyList<string> CorregirLlave =
        ["Comprobar la llave", "Respaldar la base", "Volver a cifrar", "Fijar la llave", "Reiniciar y arrancar"];

    /// <summary>
    /// This list has only one step, at index 0, so no constants are needed.
    /// </summary>
    public static readonly IReadOnlyList<string> Restablecer = ["Cambiar la contraseña"];

    public static readonly IReadOnlyList<string> Desinstalar =
        ["Respaldo de tus datos", "Sitio de IIS", "Servicio de actualización", "Archivos de Control Agent", "Navegador y accesos directos", "Datos"];

}

/// <summary>
/// El administrador que se da de alta en la instalación inicial o en el restablecimiento.
/// </summary>
public sealed record UsuarioInicial(string Nombre, string Password)
{
    /// <summary>
    /// Only the name is printed; the record's default text would include Password.
    /// </summary>
    public override string ToString() => "UsuarioInicial(" + Nombre + ")";
}

/// <summary>
/// Si la aplicación respondió y a dónde conviene entrar: al portal o al arranque del SAT.
/// El respaldo llega cuando el plan cambió la base, para reportar dónde quedó.
/// </summary>
public sealed record ResultadoEjecucion(
    string Url, bool Responde, string? Respaldo = null, string? CarpetaAnterior = null);

/// <summary>
/// Lo que deja resuelto el plan de la corrección de la llave, para que la interfaz
/// se identifique con la base con el nombre ya revelado en pantalla.
/// </summary>
public sealed record PlanReparacion(
    string Carpeta, ConfiguracionInstalacion Config, ISecretProtector Protector, bool FaltaUsuarioInicial)
{
    /// <summary>
    /// Config and Protector are left out; the text shows only the folder and whether the first user
    /// is missing.
    /// </summary>
    public override string ToString() => $"PlanReparacion({Carpeta}, faltaUsuarioInicial {FaltaUsuarioInicial})";
}

/// <summary>
/// Lo que deja resuelto el plan de la actualización: la carpeta nueva, la configuración
/// con la que se arranca y el acceso a la base que recibe la actualización.
/// </summary>
public sealed record PlanActualizacion(
    string Carpeta, ConfiguracionInstalacion Config, ConexionesSql Conexiones,
    Version? Instalada, bool PaqueteMasViejo)
{
    /// <summary>
    /// Conexiones is left out of the text, so connection details stay out of anything that prints
    /// the plan.
    /// </summary>
    public override string ToString() => $"PlanActualizacion({Carpeta}, instalada {Instalada}, paqueteMasViejo {PaqueteMasViejo})";
}

/// <summary>
/// Lo que deja resuelto el plan del restablecimiento: la cadena de la aplicación, el
/// usuario cuya contraseña se cambia y el puerto del sitio.
/// </summary>
public sealed record PlanRestablecimiento(string CadenaApp, string Usuario, int Puerto)
{
    /// <summary>
    /// CadenaApp is left out of the text because a SQL login string can carry the password.
    /// </summary>
    public override string ToString() => $"PlanRestablecimiento({Usuario}, puerto {Puerto})";
}

/// <summary>
/// Los datos de la conexión a Microsoft SQL Server.
/// </summary>
public static class Cadenas
{
    /// <summary>
    /// La cadena a master, con la que se crean la base y los usuarios.
    /// </summary>
    public static string Master(string servidor, string usuario, string password) =>
        new SqlConnectionStringBuilder
        {
            DataSource = servidor,
            InitialCatalog = "master",
            UserID = usuario,
            Password = password,
            TrustServerCertificate = true,
            ConnectTimeout = 15,
        }.ConnectionString;

    /// <summary>
    /// La cadena a la base, con la que se aplican los esquemas.
    /// </summary>
    public static string Base(string servidor, string usuario, string password, string nombreBase) =>
        new SqlConnectionStringBuilder(Master(servidor, usuario, password))
        {
            InitialCatalog = nombreBase,
        }.ConnectionString;

    /// <summary>
    /// La cadena a master que acompaña a un servidor de trabajo, con la intención de
    /// aplicación de lectura y escritura.
    /// </summary>
    public static string MasterDesde(string cadenaAppDb)
    {
        // The builder keeps the server, credentials and other options from the app string and
        // replaces only the catalog and intent. A string naming the app database comes back
        // pointing at master. A malformed string throws here.
        var reemplazo = new SqlConnectionStringBuilder(cadenaAppDb)
        {
            InitialCatalog = "master",
            ApplicationIntent = ApplicationIntent.ReadWrite,
        };
        return reemplazo.ConnectionString;
    }
}
