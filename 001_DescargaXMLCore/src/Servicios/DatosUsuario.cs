using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Los datos NO sensibles de un usuario: nombre, correo, teléfono, puesto, rol y equipo. Los comparten el alta y la
/// edición de usuarios, para no declarar por duplicado este mismo abanico de parámetros.
///
/// NO incluye la contraseña NI protegido ni nombreUsuario: esos siguen siendo exclusivos de quien les da nombre
/// propio.
/// </summary>
public sealed record DatosUsuario(string Nombre, string Apellidos, string? Puesto, string? Correo, string? Telefono,
                                  RolUsuario Rol, int? EquipoId);
