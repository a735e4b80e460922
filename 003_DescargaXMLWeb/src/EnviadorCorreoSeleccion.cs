using DescargaXML.Core.Avisos;

namespace DescargaXML.Web;

/// <summary>
/// Elige al arrancar el medio por el que salen los correos: el servidor SMTP guardado en la
/// configuración o, cuando <c>Avisos:CarpetaCorreos</c> trae una carpeta, esa carpeta como buzón.
/// </summary>
public static class EnviadorCorreoSeleccion
{
    public static IEnviadorCorreo Crear(string? carpetaCorreos, bool procesarJobs)
        => string.IsNullOrWhiteSpace(carpetaCorreos)
            ? new EnviadorCorreoSmtp()
            : new EnviadorCorreoCarpeta(Path.GetFullPath(carpetaCorreos));
}
