namespace DescargaXML.Core.Instalacion;

/// <summary>Datos de conexión a SQL Server de la instalación.</summary>
/// <remarks>
/// La contraseña se guarda cifrada en PasswordCifrado.
/// </remarks>
public sealed class SqlInstalacion
{
    public string Servidor { get; set; } = string.Empty;
    public string Base { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    /// <summary>
    /// This holds the protected form of the password, never plain text; the default is empty.
    /// </summary>
    public string PasswordCifrado { get; set; } = string.Empty;
}

/// <summary>URL base del módulo DALRIREN.</summary>
public sealed class DalrirenInstalacion
{
    /// <summary>
    /// This default, used when nothing else is set, points at the local machine.
    /// </summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:9080/dalriren";
}
