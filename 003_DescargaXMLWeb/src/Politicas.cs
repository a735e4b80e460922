/*
 * Sets authorization so endpoints without attributes fall back to the default policy, which
 * requires an authenticated user. SoloAdministrador also requires RequisitoAdministrador, which
 * ManejadorAdministrador meets through RolActual.
 */
using DescargaXML.Web.Pages;
using Microsoft.AspNetCore.Authorization;

namespace DescargaXML.Web;

public static class Politicas
{
    public const string SoloAdministrador = "SoloAdministrador";

    public static void Configurar(AuthorizationOptions opciones)
    {
        opciones.FallbackPolicy = opciones.DefaultPolicy;
        opciones.AddPolicy(SoloAdministrador, p => p.RequireAuthenticatedUser().AddRequirements(new RequisitoAdministrador()));
    }
}

public sealed class RequisitoAdministrador : IAuthorizationRequirement;

public sealed class ManejadorAdministrador(IHttpContextAccessor accesor) : AuthorizationHandler<RequisitoAdministrador>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext contexto, RequisitoAdministrador requisito)
    {
        // The resource is an HttpContext under endpoint routing or a filter context under MVC
        // filters; otherwise the accessor's context is used.
        HttpContext? http = contexto.Resource switch
        {
            HttpContext h => h,
            Microsoft.AspNetCore.Mvc.Filters.AuthorizationFilterContext f => f.HttpContext,
            _ => accesor.HttpContext
        };
        // The handler never calls Fail; an unmet requirement alone makes the policy deny.
        if (http is not null && RolActual.EsAdministrador(http)) contexto.Succeed(requisito);
        return Task.CompletedTask;
    }
}
