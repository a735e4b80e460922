using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Una fila del listado de usuarios, con el rol y el equipo ya traducidos a texto (para la columna de la tabla) y el
/// dato de si es "protegido" (la bandera para que la cuenta admin crítica no se borre ni se cambie por error).
/// </summary>
public sealed record UsuarioListado(int Id, string NombreUsuario, bool Protegido, string NombreParaMostrar,
    string Nombre, string Apellidos, string? Puesto, string? Correo, string? Telefono, RolUsuario Rol,
    int? EquipoId, string Equipo, bool Activo = true, DateTime? BloqueadoHastaUtc = null,
    bool SegundoFactorActivo = false, bool ExigirSegundoFactor = false, bool PuedeConectarIa = false);
