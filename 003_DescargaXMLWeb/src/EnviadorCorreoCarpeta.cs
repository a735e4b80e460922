using DescargaXML.Core.Avisos;
using DescargaXML.Core.Correo;

namespace DescargaXML.Web;

/// <summary>
/// Deja cada correo como archivo .eml en una carpeta (buzón de recogida) en lugar de mandarlo por SMTP.
/// </summary>
public sealed class EnviadorCorreoCarpeta(string carpeta) : IEnviadorCorreo
{
    public async Task EnviarAsync(DatosCorreo datos, MensajeCorreo mensaje, CancellationToken ct)
    {
        var correo = EnviadorCorreoSmtp.Armar(datos, mensaje);
        try
        {
            Directory.CreateDirectory(carpeta);
            // Fecha al frente para que el orden de los archivos sea el de envío.
            var archivo = Path.Combine(carpeta, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            await correo.WriteToAsync(archivo, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ErrorCorreo($"No se pudo dejar el correo en la carpeta {carpeta}: {ex.Message}", ex);
        }
    }
}
