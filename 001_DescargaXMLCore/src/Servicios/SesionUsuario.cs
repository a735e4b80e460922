using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>Lo que cada petición necesita de la sesión vigente del usuario.</summary>
public sealed record SesionUsuario(PreferenciasMenu Menu, RolUsuario Rol, bool FiltrosOcultos);
