/*
 * Page filter that turns an unhandled EmpresaNoPermitidaException from a page handler into a 404
 * instead of an error.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Web.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DescargaXML.Web;

public sealed class FiltroEmpresaNoPermitida : IAsyncPageFilter
{
    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // The handler runs first; other exceptions, or one another filter already handled, are
        // left untouched.
        var ejecutado = await next();
        if (ejecutado.Exception is EmpresaNoPermitidaException && !ejecutado.ExceptionHandled)
        {
            ejecutado.Result = new NotFoundResult();
            ejecutado.ExceptionHandled = true;
        }
    }
}
