using DescargaXML.Core.Correo;

namespace DescargaXML.Core.Avisos;

/// <summary>Manda un correo con los datos de conexión que indique <see cref="DatosCorreo"/></summary>
public interface IEnviadorCorreo
{
    /// <summary>Envía el mensaje</summary>
    Task EnviarAsync(DatosCorreo datos, MensajeCorreo mensaje, CancellationToken ct);
}
