/*
 * Opens the Hangfire dashboard only to authenticated requests that also pass the administrator
 * role check.
 */
using DescargaXML.Web.Pages;
using Hangfire.Dashboard;

namespace DescargaXML.Web;

public sealed class ConSesionDashboardAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var http = context.GetHttpContext();
        return (http.User.Identity?.IsAuthenticated ?? false) && RolActual.EsAdministrador(http);
    }
}
