using DescargaXML.Certificados.Infraestructura;

namespace DescargaXML.Certificados;

public static class Rutas
{
    /// <summary>
    /// win-acme sin preguntar: certificado para el dominio, validado por HTTP en el puerto 80 a
    /// través de HTTP.sys (comparte el puerto con IIS), guardado en LocalMachine\My con el nombre
    /// amistoso de Control Agent y sin instalarlo en IIS: el enlace lo hace esta herramienta. La
    /// renovación la deja programada win-acme con los mismos datos.
    /// </summary>
    public static IReadOnlyList<string> ArgumentosLetsEncrypt(string dominio, string correo) =>
    [
        "--source", "manual",
        "--host", dominio,
        "--validation", "selfhosting",
        "--validationport", ConstantesCertificados.PuertoLetsEncrypt.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "--store", "certificatestore",
        "--certificatestore", "My",
        "--installation", "none",
        "--friendlyname", ConstantesCertificados.NombreAmistoso,
        "--emailaddress", correo,
        "--accepttos",
    ];
}
