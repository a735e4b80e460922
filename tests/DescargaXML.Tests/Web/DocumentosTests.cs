/*
 * Tests the PDF upload flow. An empty upload re-renders the form with a message, and any upload
 * opens a review page for its batch. Saving that review for two electronic-accounting
 * acknowledgements must store each reception time unchanged. SubirAsync builds the multipart post
 * a browser would send, and the save test scrapes the review page and posts its fields back
 * untouched.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Tests.Core;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DocumentosTests(HostWeb host)
{
    [Fact]
    public async Task SubirSinArchivosPideUnPdf()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Subir documentos", await SiembraPaginas.LeerAsync(cliente, "/Documentos/Cargar"));

        // An empty field set means there is no file part at all, so the handler answers 200 with
        // the message instead of redirecting.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Documentos/Cargar", [], "/Documentos/Cargar?handler=Subir");
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Contains("Elige al menos un PDF.", WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task SubirAbreLaRevisionDelLote()
    {
        using var cliente = await host.ClienteConSesionAsync();
        // The bytes are plain text under a .pdf name, yet the review page still lists the file by
        // its name.
        var respuesta = await SubirAsync(cliente, (Encoding.UTF8.GetBytes("no soy un pdf"), "nota-de-prueba.pdf"));
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        var revision = await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString);
        Assert.Contains("nota-de-prueba.pdf", revision);
        Assert.Contains("Guardar los marcados", revision);
    }

    [Fact]
    public async Task UnAcuseGuardadoSinCambiosConservaLaHoraDeRecepcion()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        // Builds an acknowledgement PDF for this company's RFC, for the year 2026 and the given
        // month, with a fixed reception time that saving must keep.
        byte[] Acuse(string folio, int mes, string recepcion) => PdfDePrueba.Renglones("Acuse de Recibo de Contabilidad Electronica",
            $"Folio: {folio}", $"RFC del Contribuyente: {empresa.Rfc}", $"Periodo: 2026 - {mes}",
            "Tipo de Archivo: Balanza Tipo de Envio: Normal", "Estatus: Recibido", $"Fecha y Hora de Recepcion: {recepcion}");
        var revision = (await SubirAsync(cliente, (Acuse("1234567891", 9, "2026-10-03 10:00:00"), "septiembre.pdf"),
            (Acuse("1234567892", 8, "2026-09-02 17:45:00"), "agosto.pdf"))).Headers.Location!.OriginalString;

        // The review form is posted with every field as it shows it.
        var formulario = await SiembraPaginas.LeerAsync(cliente, revision);
        // Returns the quoted value of the named attribute, or an empty string when the tag lacks
        // it, because a failed match yields an empty group.
        string Atributo(string etiqueta, string nombre) => Regex.Match(etiqueta, $"{nombre}=\"([^\"]*)\"").Groups[1].Value;
        // Unchecked checkboxes are dropped, as a browser would not send them, and each select
        // contributes its selected option; ToDictionary throws if two fields share a name.
        var campos = Regex.Matches(formulario, "<input [^>]*name=\"(?:Id|Renglones[^\"]*)\"[^>]*>").Select(m => m.Value)
            .Where(e => !e.Contains("type=\"checkbox\"") || e.Contains("checked"))
            .Select(e => (Nombre: Atributo(e, "name"), Valor: Atributo(e, "value")))
            .Concat(Regex.Matches(formulario, "<select name=\"([^\"]+)\"(?:(?!</select>).)*?<option value=\"([^\"]*)\" selected", RegexOptions.Singleline)
                .Select(m => (Nombre: m.Groups[1].Value, Valor: m.Groups[2].Value)))
            .ToDictionary(c => c.Nombre, c => c.Valor);
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, revision, campos, "/Documentos/Cargar?handler=Guardar");

        Assert.Contains("Se guardaron 2 documento(s).", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
        // Sorted ascending, the August receipt at 2026-09-02 17:45 comes before the September one
        // at 2026-10-03 10:00.
        Assert.Equal([new DateTime(2026, 9, 2, 17, 45, 0), new DateTime(2026, 10, 3, 10, 0, 0)],
            host.Con(db => db.EnviosContabilidad.Where(e => e.EmpresaId == empresa.Id).Select(e => e.FechaRecepcion).OrderBy(f => f).ToList()));
        // Period 9 is the September acknowledgement, and its reception time must appear in
        // day/month/year form.
        Assert.Contains("03/10/2026 10:00", await SiembraPaginas.LeerAsync(cliente, $"/ContabilidadElectronica/Detalle?empresaId={empresa.Id}&ejercicio=2026&periodo=9"));
    }

    /// <summary>Posts the files to the upload form with the page's antiforgery token.</summary>
    private static async Task<HttpResponseMessage> SubirAsync(HttpClient cliente, params (byte[] Bytes, string Nombre)[] archivos)
    {
        var html = await SiembraPaginas.LeerAsync(cliente, "/Documentos/Cargar");
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var contenido = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" } };
        // Every file goes under the same Archivos part name with its own file name, which is how
        // several files reach one upload field.
        foreach (var (bytes, nombre) in archivos) contenido.Add(new ByteArrayContent(bytes), "Archivos", nombre);
        return await cliente.PostAsync("/Documentos/Cargar?handler=Subir", contenido);
    }
}
