namespace DescargaXML.Core.Empresas;

/// <summary>
/// Datos de perfil fiscal/administrativo de una empresa.
/// </summary>
public sealed record DatosPerfilFiscal(
    string? NombreRepresentante,
    DateTime? FechaConstitucion,
    string? NumeroEscritura,
    string? Notaria,
    string? RegistroEstatal,
    string? ClaveInfonavit,
    string? CorreoContacto,
    string? TelefonoContacto,
    string? Notas);
