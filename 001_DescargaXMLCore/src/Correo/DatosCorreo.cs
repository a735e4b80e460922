using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Correo;

/// <summary>
/// Lo mínimo para sacar un correo. El servidor SMTP es global: uno solo,
/// con sus secretos cifrados, y de él sale lo de todos. La dirección del
/// destinatario es POR USUARIO — vive en Usuario.Email.
/// </summary>
/// <param name="UrlPublica">
/// La URL pública del panel. Se pasa entera en vez de componer aquí: todos
/// los remitentes salen del thread pool, fuera del contexto HTTP, y no hay de dónde
/// leer el esquema y el host que usó el usuario para llegar.
/// </param>
public sealed record DatosCorreo(
    string Servidor,
    int Puerto,
    SeguridadCorreo Seguridad,
    string Usuario,
    string Password,
    string Remitente,
    string UrlPublica)
{
    // La contraseña nunca sale en texto.
    public override string ToString() =>
        $"DatosCorreo {{ Servidor = {Servidor}, Puerto = {Puerto}, Seguridad = {Seguridad}, Usuario = {Usuario}, Password = •••, Remitente = {Remitente}, UrlPublica = {UrlPublica} }}";
}
