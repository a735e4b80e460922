using System.Security.Claims;

namespace DescargaXML.Web.Pages;

/// <summary>Acceso al usuario de la sesión, común a todas las páginas del portal.</summary>
public static class UsuarioActual
{
    /// <summary>Claim con el sello anti-cierre de /Cuenta/Cerrar: una pestaña cuya sesión trae otro sello no la cierra.</summary>
    public const string ClaimSello = "dx:sello";

    /// <summary>Id del usuario autenticado, o null si no lo había (no debería pasar con [Authorize]).</summary>
    public static int? Id(ClaimsPrincipal usuario) =>
        int.TryParse(usuario?.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
}
