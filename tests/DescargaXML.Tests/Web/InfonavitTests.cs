/*
 * Opens the Infonavit amortization page for a company in bimester 1 of 2025, which has no notices
 * yet. It then uploads a text file through the multipart form and expects the redirect to carry
 * the request for a PDF.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class InfonavitTests(HostWeb host)
{
    [Fact]
    public async Task LaPaginaAbreYRechazaUnReporteQueNoEsPdf()
    {
        var empresa = SiembraPaginas.Empresa(host, "Infonavit de prueba");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Infonavit/Amortizaciones?Filtrado=true&EmpresaId={empresa.Id}&Ejercicio=2025&Bimestre=1";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Bimestre 1 de 2025", html);
        Assert.Contains("Todavía no hay avisos del Infonavit", html);

        // The token is read from the rendered page and HTML-decoded before it is sent, so any
        // encoded character in it reaches the server as the original value.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var contenido = new MultipartFormDataContent
        {
            { new StringContent(WebUtility.HtmlDecode(token)), "__RequestVerificationToken" },
            { new StringContent(empresa.Id.ToString()), "empresaId" },
            { new StringContent("2025"), "Ejercicio" },
            { new StringContent("1"), "Bimestre" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("texto")), "archivo", "avisos.txt" },
        };
        var respuesta = await cliente.PostAsync("/Infonavit/Amortizaciones?handler=Subir", contenido);
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Contains("Sube el reporte en PDF.", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }
}
