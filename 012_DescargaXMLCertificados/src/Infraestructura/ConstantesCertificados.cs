namespace DescargaXML.Certificados.Infraestructura;

/// <summary>
/// Nombres e identificadores compartidos con el instalador. Tienen que coincidir
/// con los que usa el resto del programa.
/// </summary>
public static class ConstantesCertificados
{
    // Nombre de la regla de firewall y nombre amistoso del servicio.
    public const string NombreRegla = "Control Agent HTTPS";
    /// <summary>
    /// Being a const, this value is inlined into other assemblies that use it, so they keep the old
    /// text until rebuilt.
    /// </summary>
    public const string NombreAmistoso = "Control Agent";

    /// <summary>Puerto que usa Let's Encrypt para validar el dominio.</summary>
    public const int PuertoLetsEncrypt = 80;

    /// <summary>El proceso dueño del listener cuando escucha el sistema
    /// (http.sys).</summary>
    public const int PidHttpSys = 4;
}
