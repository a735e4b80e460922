using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Lo que el administrador escribió en el formulario del correo.
/// </summary>
public sealed record CambiosCorreo(
    string Servidor,
    int Puerto,
    SeguridadCorreo Seguridad,
    string Usuario,

    // null o vacía: se conserva la contraseña guardada; escrita, la reemplaza.
    string? PasswordNueva,

    string Remitente,
    string UrlPublica,
    int HoraAvisos);
