namespace DescargaXML.Core.Certificados;

/// <summary>
/// When Valido is false the caller throws Error, or a generic message if Error is null.
/// </summary>
public sealed record ResultadoValidacionCertificado(
    bool Valido,
    string? Error = null,
    bool RequiereContrasena = false,
    string? Emisor = null,
    DateTime? VenceUtc = null,
    string? Huella = null);

/// <summary>
/// Lo que entregó el administrador en el modo manual: o un PFX con su contraseña, o el
/// certificado, la llave y la cadena.
/// </summary>
public sealed record ArchivoCertificadoManual(
    byte[]? Pfx,
    string? Contrasena,
    byte[]? Certificado,
    byte[]? Llave,
    byte[]? Cadena);
