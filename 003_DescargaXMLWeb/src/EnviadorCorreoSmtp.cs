/*
 * Builds a MIME message from the configured sender and the given message, then sends it through
 * MailKit's SmtpClient. It connects with the socket security taken from the settings,
 * authenticates only when a user is set, sends, and disconnects. Library failures from login, the
 * TLS handshake, SMTP commands, sockets, IO or the protocol are rethrown as ErrorCorreo. Each
 * carries a readable message and keeps the original exception as its inner exception.
 */
using System.Net.Sockets;
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Correo;
using DescargaXML.Core.Dominio;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace DescargaXML.Web;

/// <summary>Manda el correo por el servidor SMTP de <see cref="DatosCorreo"/>.</summary>
public sealed class EnviadorCorreoSmtp : IEnviadorCorreo
{
    public async Task EnviarAsync(DatosCorreo datos, MensajeCorreo mensaje, CancellationToken ct)
    {
        // Armar runs outside the try. A bad sender or recipient therefore fails with its own
        // ErrorCorreo before any connection opens, and the catch blocks never rewrap it.
        var correo = Armar(datos, mensaje);
        // The using disposes the client even when a catch rethrows, so a connection left open by a
        // failed step is released.
        using var cliente = new SmtpClient();
        try
        {
            await cliente.ConnectAsync(datos.Servidor, datos.Puerto, Opciones(datos.Seguridad), ct);
            // Sin usuario el servidor se usa sin autenticar.
            if (!string.IsNullOrEmpty(datos.Usuario))
                await cliente.AuthenticateAsync(datos.Usuario, datos.Password ?? "", ct);
            await cliente.SendAsync(correo, ct);
            // Passing true makes MailKit send QUIT before closing instead of just dropping the
            // socket.
            await cliente.DisconnectAsync(true, ct);
        }
        catch (AuthenticationException ex)
        {
            throw new ErrorCorreo("El servidor de correo rechazó el usuario o la contraseña.", ex);
        }
        catch (SslHandshakeException ex)
        {
            throw new ErrorCorreo($"No se pudo establecer la conexión segura con {datos.Servidor}:{datos.Puerto}; revisa la seguridad elegida.", ex);
        }
        catch (SmtpCommandException ex)
        {
            throw new ErrorCorreo($"El servidor de correo rechazó el envío: {ex.Message}", ex);
        }
        catch (Exception ex) when (ex is SocketException or IOException or ProtocolException)
        {
            // Only these three types are wrapped. Anything else, such as the
            // OperationCanceledException raised when ct is cancelled, passes through unchanged.
            throw new ErrorCorreo($"No se pudo conectar con el servidor de correo {datos.Servidor}:{datos.Puerto}: {ex.Message}", ex);
        }
    }

    /// <summary>El mensaje MIME: remitente de la configuración, texto y HTML como alternativas.</summary>
    internal static MimeMessage Armar(DatosCorreo datos, MensajeCorreo mensaje)
    {
        if (!MailboxAddress.TryParse(datos.Remitente, out var remitente))
            throw new ErrorCorreo("El remitente no es un correo válido.");
        if (!MailboxAddress.TryParse(mensaje.Para, out var para))
            throw new ErrorCorreo($"El correo del destinatario no es válido: {mensaje.Para}");
        // A blank Nombre keeps whatever display name TryParse read from Para, as in the "Name
        // <user@host>" form.
        if (!string.IsNullOrWhiteSpace(mensaje.Nombre)) para.Name = mensaje.Nombre;

        var correo = new MimeMessage();
        correo.From.Add(remitente);
        correo.To.Add(para);
        correo.Subject = mensaje.Asunto;
        // With both bodies set, BodyBuilder yields a multipart/alternative body. With only one
        // set, the message has a single part.
        correo.Body = new BodyBuilder { TextBody = mensaje.Texto, HtmlBody = mensaje.Html }.ToMessageBody();
        return correo;
    }

    /// <summary>
    /// Any value other than StartTls or Ssl, including unknown enum values, gives None, which means
    /// a plain connection with no TLS.
    /// </summary>
    private static SecureSocketOptions Opciones(SeguridadCorreo seguridad) => seguridad switch
    {
        SeguridadCorreo.StartTls => SecureSocketOptions.StartTls,
        SeguridadCorreo.Ssl => SecureSocketOptions.SslOnConnect,
        _ => SecureSocketOptions.None,
    };
}
