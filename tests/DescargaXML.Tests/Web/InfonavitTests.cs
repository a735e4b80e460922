/*
 * Tests the Infonavit amortization page through the shared web host. It stores a payroll receipt
 * XML that deducts housing credit (010) and adds its database row for a new company. Then it signs
 * in and reads the page filtered to bimester 1 of 2025. Last, it uploads a text file as the report
 * and follows the redirect to the rejection message.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using DescargaXML.Tests.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

/// <summary>
/// Shares the one HostWeb and its database with the other web tests, so a company of its own keeps
/// this test's rows apart.
/// </summary>
[Collection(ColeccionWeb.Nombre)]
public class InfonavitTests(HostWeb host)
{
    [Fact]
    public async Task LaPaginaMarcaElDescuentoSinAvisoYRechazaUnReporteQueNoEsPdf()
    {
        var empresa = SiembraPaginas.Empresa(host, "Infonavit de prueba");
        // Un recibo de enero que descuenta crédito de vivienda (010) sin ningún aviso cargado.
        var recibo = Encoding.UTF8.GetString(CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-0000000000a1", "N")).Replace("<cfdi:Complemento>",
            """<cfdi:Complemento><nomina12:Nomina xmlns:nomina12="http://www.sat.gob.mx/nomina12" FechaInicialPago="2025-01-01" FechaFinalPago="2025-01-15" NumDiasPagados="15"><nomina12:Emisor RegistroPatronal="A1234567890"/><nomina12:Receptor NumSeguridadSocial="12345678901"/><nomina12:Deducciones><nomina12:Deduccion TipoDeduccion="010" Importe="500.00"/></nomina12:Deducciones></nomina12:Nomina>""");
        // The stored path must equal the row's RutaArchivo below, since the row points to this
        // file.
        await host.Services.GetRequiredService<IAlmacenArchivos>().GuardarAsync("n/a1.xml", Encoding.UTF8.GetBytes(recibo), default);
        host.Con(db =>
        {
            db.Cfdis.Add(new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = "ab12cd34-0000-4000-8000-0000000000a1", TipoComprobante = "N", RfcEmisor = empresa.Rfc,
                RfcReceptor = "CLI010101AAA", Fecha = new(2025, 1, 15), RutaArchivo = "n/a1.xml", Estado = EstadoCfdi.Descargado,
            });
            return db.SaveChanges();
        });
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Infonavit/Amortizaciones?Filtrado=true&EmpresaId={empresa.Id}&Ejercicio=2025&Bimestre=1";

        var html = await SiembraPaginas.LeerAsync(cliente, pagina);
        Assert.Contains("Bimestre 1 de 2025", html);
        Assert.Contains("Todavía no hay avisos del Infonavit", html);
        Assert.Contains("<td data-label=\"Estatus\">Descuento sin aviso</td>", html);

        // EnviarFormularioAsync only posts URL-encoded fields, so for this multipart upload with a
        // file the token is read by hand from the page already fetched.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var contenido = new MultipartFormDataContent
        {
            { new StringContent(WebUtility.HtmlDecode(token)), "__RequestVerificationToken" },
            { new StringContent(empresa.Id.ToString()), "empresaId" },
            { new StringContent("2025"), "Ejercicio" },
            { new StringContent("1"), "Bimestre" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("texto")), "archivo", "avisos.txt" },
        };
        // The session client does not follow redirects, so the 302 is asserted first and its
        // Location is read to see the message.
        var respuesta = await cliente.PostAsync("/Infonavit/Amortizaciones?handler=Subir", contenido);
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Contains("Sube el reporte en PDF.", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }
}
