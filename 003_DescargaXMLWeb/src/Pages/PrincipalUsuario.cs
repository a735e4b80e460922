/*
 * Builds the cookie ClaimsPrincipal for a signed-in user with name, numeric id and a stamp from
 * ServicioUsuarios.Sello over the password hash. The non-empty "Cookies" authentication type makes
 * the identity count as authenticated.
 */
using System.Security.Claims;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Web.Pages;

public static class PrincipalUsuario
{
    public static ClaimsPrincipal Crear(Usuario usuario)
    {
        var claims = new[]
        {
            new Claim(ClaimTypes.Name, usuario.NombreUsuario),
            new Claim(ClaimTypes.NameIdentifier, usuario.Id.ToString()),
            new Claim("dx:sello", ServicioUsuarios.Sello(usuario.PasswordHash))
        };

        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));
    }
}
