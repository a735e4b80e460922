/*
 * Exercises the new SAT download form. The page lists the seeded companies as options. Posting it
 * either re-renders the form with a validation message and status 200, or redirects to the
 * downloads index once the request is accepted. Every post sends the same five fields and varies
 * only the company and the dates.
 */
using System.Net;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DescargasSatTests(HostWeb host)
{
    [Fact]
    public async Task NuevaOfreceLasEmpresasYExigeElegirUna()
    {
        var empresa = SiembraPaginas.Empresa(host, "Descargas de prueba");
        using var cliente = await host.ClienteConSesionAsync();

        var html = await SiembraPaginas.LeerAsync(cliente, "/DescargasSat/Nueva");
        Assert.Contains("Descargas de prueba", html);
        Assert.Contains($"value=\"{empresa.Id}\"", html);

        // EmpresaId 0 matches no option, so validation must fail and keep the user on the form
        // instead of redirecting.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/DescargasSat/Nueva",
            new() { ["EmpresaId"] = "0", ["Desde"] = "2025-01-01", ["Hasta"] = "2025-01-31", ["Servicio"] = "Cfdi", ["Contenido"] = "Xml" });
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        // The body is HTML-decoded so that any encoded characters compare as plain text.
        Assert.Contains("Elige una empresa.", WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task NuevaConFechasAlReves()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        // Desde falls one month after Hasta, which trips the date-order check.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/DescargasSat/Nueva",
            new() { ["EmpresaId"] = empresa.Id.ToString(), ["Desde"] = "2025-02-01", ["Hasta"] = "2025-01-01", ["Servicio"] = "Cfdi", ["Contenido"] = "Xml" });
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Contains("La fecha de inicio no puede ser posterior a la de fin.", WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task NuevaPideLaDescargaYVuelveAlIndice()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/DescargasSat/Nueva",
            new() { ["EmpresaId"] = empresa.Id.ToString(), ["Desde"] = "2025-01-01", ["Hasta"] = "2025-01-31", ["Servicio"] = "Cfdi", ["Contenido"] = "Xml" });
        // A valid January 2025 range is accepted with a redirect whose target begins with the
        // index path.
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.StartsWith("/DescargasSat", respuesta.Headers.Location!.OriginalString);
    }
}
