/*
 * Drives the CFDI and withholding pages end to end: the filtered history, the detail partial, the
 * detailed view, re-sending a failed upload and uploading XML by hand. Rows are inserted straight
 * into the database with host.Con, and the pages are then read through a signed-in client. Every
 * company seeded here is one that does not use the ADD, so re-sending and uploading always end in
 * that warning instead of an upload. Form posts that answer with a redirect are followed by
 * reading the Location page, where the flash message appears.
 */
using System.Net;
using System.Text;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class CfdisTests(HostWeb host)
{
    [Fact]
    public async Task ElHistorialMuestraElCfdiYSuDetalle()
    {
        var empresa = SiembraPaginas.Empresa(host);
        // The UUID is upper-cased before it is stored, so the same string can be searched for in
        // the rendered list.
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        var id = host.Con(db =>
        {
            var cfdi = new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = uuid, RfcEmisor = empresa.Rfc, RfcReceptor = "XAXX010101000",
                NombreReceptor = "Cliente mostrador", TipoComprobante = "I", Fecha = new DateTime(2025, 3, 10),
                Subtotal = 100m, Total = 116m, Moneda = "MXN", Estado = EstadoCfdi.Descargado,
            };
            db.Cfdis.Add(cfdi);
            db.SaveChanges();
            return cfdi.Id;
        });
        using var cliente = await host.ClienteConSesionAsync();

        // The filter takes a single company and all of March 2025, which covers the CFDI dated 10
        // March.
        var html = await SiembraPaginas.LeerAsync(cliente, $"/Cfdis?Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-03-01&Hasta=2025-03-31");
        Assert.Contains(uuid, html);
        Assert.Contains("Cliente mostrador", html);
        // The row carries its Id in data-detalle-cfdi, and the page holds the dx-detalle-cfdi
        // container where the partial is shown.
        Assert.Contains($"data-detalle-cfdi=\"{id}\"", html);
        Assert.Contains("id=\"dx-detalle-cfdi\"", html);

        // The detail partial answers even without the XML on disk, with its message.
        var detalle = await SiembraPaginas.LeerAsync(cliente, $"/Cfdis?handler=Detalle&id={id}");
        Assert.Contains("No se encontró el CFDI o su XML.", detalle);
    }

    [Fact]
    public async Task DetalladoAbreConSusFiltrosYPestanas()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        var html = await SiembraPaginas.LeerAsync(cliente, $"/Cfdis/Detallado?Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-03-01&Hasta=2025-03-31");
        Assert.Contains("CFDI detallado", html);
        // The link back to the plain list must keep the exact filter the detailed view was opened
        // with.
        Assert.Contains($"href=\"/Cfdis?Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-03-01&Hasta=2025-03-31\"", html);
        Assert.Contains("name=\"MetodoPago\"", html);
    }

    [Fact]
    public async Task ReintentarEnEmpresaSinAddAvisaYNoSube()
    {
        var empresa = SiembraPaginas.Empresa(host);
        var id = host.Con(db =>
        {
            var cfdi = new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = Guid.NewGuid().ToString(), RfcEmisor = empresa.Rfc, RfcReceptor = "XAXX010101000",
                TipoComprobante = "I", Fecha = new DateTime(2025, 3, 10), Total = 1m, Estado = EstadoCfdi.ErrorCargaDalriren,
            };
            db.Cfdis.Add(cfdi);
            db.SaveChanges();
            return cfdi.Id;
        });
        using var cliente = await host.ClienteConSesionAsync();
        // The same filter goes on both the page URL and the handler URL, so the Reintentar handler
        // gets the id together with the list's filter.
        var consulta = $"Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-03-01&Hasta=2025-03-31";

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Cfdis?" + consulta, [], $"/Cfdis?handler=Reintentar&id={id}&{consulta}");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        var final = await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString);
        Assert.Contains("Esta empresa no usa el ADD; el CFDI no se sube.", final);
        Assert.Equal(EstadoCfdi.ErrorCargaDalriren, host.Con(db => db.Cfdis.Single(c => c.Id == id).Estado));
    }

    [Fact]
    public async Task CargarSinEmpresaPideElegirla()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Cargar XML", await SiembraPaginas.LeerAsync(cliente, "/Cfdis/Cargar"));

        // EmpresaId 0 means no company was chosen; the page answers 200 with the message rather
        // than redirecting.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Cfdis/Cargar", new() { ["EmpresaId"] = "0" });
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        // The body is HTML-decoded so that characters the page escapes compare as plain text.
        Assert.Contains("Elige una empresa.", WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task CargarGuardaElXmlEnLaEmpresaSinAdd()
    {
        var empresa = SiembraPaginas.Empresa(host);
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        using var cliente = await host.ClienteConSesionAsync();
        var html = await SiembraPaginas.LeerAsync(cliente, "/Cfdis/Cargar");
        // The multipart post is built by hand, so the antiforgery token is taken from the hidden
        // input of the form that was just loaded.
        var token = System.Text.RegularExpressions.Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

        var xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Fecha="2025-03-10T10:00:00" SubTotal="100.00" Total="116.00" Moneda="MXN" TipoDeComprobante="I" MetodoPago="PUE" FormaPago="01" LugarExpedicion="06000" Exportacion="01">
              <cfdi:Emisor Rfc="{empresa.Rfc}" Nombre="EMPRESA DE PRUEBA" RegimenFiscal="601"/>
              <cfdi:Receptor Rfc="XAXX010101000" Nombre="PUBLICO EN GENERAL" UsoCFDI="S01" DomicilioFiscalReceptor="06000" RegimenFiscalReceptor="616"/>
              <cfdi:Conceptos>
                <cfdi:Concepto ClaveProdServ="01010101" Cantidad="1" ClaveUnidad="E48" Descripcion="Servicio" ValorUnitario="100.00" Importe="100.00" ObjetoImp="02">
                  <cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base="100.00" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="16.00"/></cfdi:Traslados></cfdi:Impuestos>
                </cfdi:Concepto>
              </cfdi:Conceptos>
              <cfdi:Impuestos TotalImpuestosTrasladados="16.00"><cfdi:Traslados><cfdi:Traslado Base="100.00" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="16.00"/></cfdi:Traslados></cfdi:Impuestos>
              <cfdi:Complemento><tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="2025-03-10T10:01:00" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="00001000000000000000" SelloSAT="x"/></cfdi:Complemento>
            </cfdi:Comprobante>
            """;
        using var contenido = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new StringContent(empresa.Id.ToString()), "EmpresaId" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes(xml)), "Archivos", uuid + ".xml" },
        };
        var respuesta = await cliente.PostAsync("/Cfdis/Cargar", contenido);
        var texto = WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Contains("Esta empresa no usa el ADD", texto);
        Assert.True(host.Con(db => db.Cfdis.Any(c => c.EmpresaId == empresa.Id && c.Uuid == uuid)));
    }

    [Fact]
    public async Task RetencionesMuestraLaFilaYSuDetalle()
    {
        var empresa = SiembraPaginas.Empresa(host);
        var uuid = Guid.NewGuid().ToString();
        var id = host.Con(db =>
        {
            var r = new RetencionDescargada
            {
                EmpresaId = empresa.Id, Uuid = uuid, Tipo = TipoSolicitud.Recibidas, RfcEmisor = "BAN010101AAA", NombreEmisor = "Banco de prueba",
                RfcReceptor = empresa.Rfc, FechaExpedicion = new DateTime(2025, 2, 5), Ejercicio = 2025, MesInicial = 1, MesFinal = 1,
                CveRetenc = "16", MontoTotalOperacion = 1000m, MontoTotalRetenido = 10m, Complementos = "intereses",
                EstadoCarga = EstadoCfdi.Descargado, RutaArchivo = "no-existe.xml", CreadoUtc = DateTime.UtcNow,
            };
            db.Retenciones.Add(r);
            db.SaveChanges();
            return r.Id;
        });
        using var cliente = await host.ClienteConSesionAsync();

        var html = await SiembraPaginas.LeerAsync(cliente, $"/Cfdis/Retenciones?Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-01-01&Hasta=2025-12-31");
        Assert.Contains(uuid.ToUpperInvariant(), html);
        Assert.Contains("Banco de prueba", html);

        var detalle = await SiembraPaginas.LeerAsync(cliente, $"/Cfdis/Retenciones?handler=Detalle&id={id}");
        Assert.Contains("No se pudo leer el XML de la retención.", detalle);
        Assert.Contains(uuid, detalle);

        var consulta = $"Filtrado=true&EmpresaIds={empresa.Id}&Desde=2025-01-01&Hasta=2025-12-31";
        // Re-sending a withholding follows the same pattern as the CFDI retry: an empty form, with
        // the id and the filter on the handler URL.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Cfdis/Retenciones?" + consulta, [], $"/Cfdis/Retenciones?handler=Reintentar&id={id}&{consulta}");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Contains("Esta empresa no usa el ADD; la retención no se sube.", await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }
}
