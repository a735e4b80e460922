using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DocumentosTests(HostWeb host)
{
    [Fact]
    public async Task SubirSinArchivosPideUnPdf()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Subir documentos", await SiembraPaginas.LeerAsync(cliente, "/Documentos/Cargar"));

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Documentos/Cargar", [], "/Documentos/Cargar?handler=Subir");
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Contains("Elige al menos un PDF.", WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task SubirAbreLaRevisionDelLote()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var html = await SiembraPaginas.LeerAsync(cliente, "/Documentos/Cargar");
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var contenido = new MultipartFormDataContent
        {
            { new StringContent(WebUtility.HtmlDecode(token)), "__RequestVerificationToken" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("no soy un pdf")), "Archivos", "nota-de-prueba.pdf" },
        };

        var respuesta = await cliente.PostAsync("/Documentos/Cargar?handler=Subir", contenido);
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        var revision = await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString);
        Assert.Contains("nota-de-prueba.pdf", revision);
        Assert.Contains("Guardar los marcados", revision);
    }
}
