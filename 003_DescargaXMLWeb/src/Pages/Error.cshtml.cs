/*
 * Error page model: OnGet stores a request id, the view shows it only when non-empty, and
 * responses are never cached.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel(ILogger<ErrorModel> logger) : PageModel
{
    public string? RequestId { get; set; }
    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    public void OnGet()
    {
        // Uses the current Activity's id, or the request's TraceIdentifier when no Activity is
        // running.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }
}
