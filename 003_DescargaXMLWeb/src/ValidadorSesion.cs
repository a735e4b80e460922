using System.Security.Claims;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Web;

// En cada petición se confirma que la sesión de la cookie sigue siendo válida para la
// cuenta; si no, se rechaza y se cierra la sesión.
public static class ValidadorSesion
{
    /// <summary>
    /// Runs on every request that carries the authentication cookie.
    /// </summary>
    public static async Task ValidarAsync(CookieValidatePrincipalContext contexto)
    {
        ServicioUsuarios servicio = contexto.HttpContext.RequestServices.GetRequiredService<ServicioUsuarios>();

        bool rechazar = await DebeRechazarseAsync(
            servicio,
            contexto.Principal,
            contexto.HttpContext.RequestAborted,
            contexto.HttpContext);

        if (!rechazar)
        {
            return;
        }

        contexto.RejectPrincipal();
        // RejectPrincipal only drops the identity for this request; signing out also deletes the
        // cookie so the browser stops sending it.
        await contexto.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    }

    // Parámetros planos en vez de CookieValidatePrincipalContext para poder probarse sin
    // levantar todo el contexto de ASP.NET Core.
    public static async Task<bool> DebeRechazarseAsync(
        ServicioUsuarios servicio,
        ClaimsPrincipal? principal,
        CancellationToken ct,
        HttpContext? contexto = null)
    {
        // A missing id or a missing dx:sello claim is still passed on; any null result rejects the
        // session, whatever the cause.
        SesionUsuario? sesion = await servicio.SesionAsync(
            UsuarioActual.Id(principal),
            principal?.FindFirstValue("dx:sello"),
            ct);

        if (sesion is null)
        {
            return true;
        }

        if (contexto is not null)
        {
            // Items lasts only for this request, so these values are set again on every validated
            // request; callers that pass no context skip this step.
            contexto.Items["dx:menu"] = sesion.Menu;
            contexto.Items["dx:rol"] = sesion.Rol;
            contexto.Items["dx:filtros-ocultos"] = sesion.FiltrosOcultos;
        }

        return false;
    }
}
