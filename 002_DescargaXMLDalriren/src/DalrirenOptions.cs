namespace DescargaXML.Dalriren;

/// <summary>
/// Credenciales y puntos de enlace para trabajar con el almacén documental de DALRIREN.
///
/// El guid de sesión de DALRIREN no se guarda aquí: se obtiene con el método Login
/// y se renueva cuando el servidor lo rechaza.
/// </summary>
public sealed class DalrirenOptions
{
    /// <summary>
    /// Callers trim trailing '/' from BaseUrl before appending paths, so it may be configured with
    /// or without a trailing slash.
    /// </summary>
    public const string Seccion = "Dalriren";

    /// <summary>Raíz del front de DALRIREN, terminada en /dalriren. Ej: http://servidor:9080/dalriren</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:9080/dalriren";

    /// <summary>
    /// Usuario and Password go into the Login envelope with &amp;, &lt; and &gt; escaped. The empty
    /// defaults mean login is attempted with blank credentials unless they are configured.
    /// </summary>
    public string Usuario { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>Nombre de aplicación que se registra al iniciar sesión.</summary>
    public string NombreAplicacion { get; set; } = "DescargaXML";

    /// <summary>
    /// Plantilla de la cadena de conexión a cada base de metadatos, con {0} = id de la empresa.
    /// </summary>
    public string PlantillaConexionAdd { get; set; } = "Server=localhost;Database=document_{0}_metadata;Trusted_Connection=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly";

    /// <summary>
    /// Base del directorio de empresas.
    /// </summary>
    public string ConexionDirectorio { get; set; } = "Server=localhost;Database=DB_Directory;Trusted_Connection=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly";

    /// <summary>Base de datos generales en DALRIREN</summary>
    public string ConexionGenerales { get; set; } = "Server=localhost;Database=GeneralesSQL;Trusted_Connection=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly";

    /// <summary>Plantilla para la base de contabilidad del ejercicio ({0} = nombre de la base).</summary>
    public string PlantillaConexionContabilidad { get; set; } = "Server=localhost;Database={0};Trusted_Connection=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly";
}
