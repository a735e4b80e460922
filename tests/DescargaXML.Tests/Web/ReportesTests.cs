/*
 * Opens the report pages as a signed-in user and checks behaviour beyond rendering. That covers
 * the default company preselected in filters, an invoice listed in the statement of account, and a
 * reversed date range refused by both a page and its Excel export. It also covers the two POST
 * handlers that store IVA settings. Data is seeded straight through host.Con, and each test seeds
 * its own company so its checks can be scoped by that id.
 */
using System.Net;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ReportesTests(HostWeb host)
{
    [Theory]
    [InlineData("/Reportes")]
    [InlineData("/Reportes/Anticipos")]
    [InlineData("/Reportes/AntiguedadSaldos")]
    [InlineData("/Reportes/Contabilizacion")]
    [InlineData("/Reportes/CruceContable")]
    [InlineData("/Reportes/DeterminacionIva")]
    [InlineData("/Reportes/DocumentosRelacionados")]
    [InlineData("/Reportes/EstadoCuenta")]
    [InlineData("/Reportes/IngresosDeclarados")]
    [InlineData("/Reportes/IngresosEgresos")]
    [InlineData("/Reportes/Iva")]
    public async Task LaPaginaAbre(string ruta)
    {
        // At least one company exists before the page is opened.
        SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        var respuesta = await cliente.GetAsync(ruta);
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
    }

    [Fact]
    public async Task UnReporteAbreConLaEmpresaPredeterminadaDelUsuario()
    {
        const string clave = "Clave-reportes-2026";
        using (var alcance = host.Services.CreateScope())
        {
            var resultado = await alcance.ServiceProvider.GetRequiredService<ServicioUsuarios>().CrearAsync("reportes-v2", clave, clave,
                new DatosUsuario("Reportes", "De Prueba", null, null, null, RolUsuario.Contador, null), SiembraPaginas.UsuarioId(host), CancellationToken.None);
            Assert.True(resultado.Exito, resultado.Error);
        }
        var usuario = SiembraPaginas.UsuarioId(host, "reportes-v2");
        var otra = SiembraPaginas.Empresa(host);
        var predeterminada = SiembraPaginas.Empresa(host);
        // The new user is made responsible for two companies, and only one of them becomes the
        // default.
        host.Con(db =>
        {
            foreach (var e in db.Empresas.Where(e => e.Id == otra.Id || e.Id == predeterminada.Id))
                e.ResponsableId = usuario;
            db.Usuarios.Single(u => u.Id == usuario).EmpresaPredeterminadaId = predeterminada.Id;
            return db.SaveChanges();
        });
        using var cliente = await host.ClienteConSesionAsync("reportes-v2", clave);

        var html = WebUtility.HtmlDecode(await cliente.GetStringAsync("/Reportes/Anticipos"));
        // The Excel link has the default id followed directly by FechaInicio, so the other company
        // is not preselected.
        Assert.Contains($"handler=Excel&Filtrado=true&EmpresaIds={predeterminada.Id}&FechaInicio=", html);
    }

    [Fact]
    public async Task EstadoDeCuentaMuestraLaFacturaConSaldo()
    {
        var empresa = SiembraPaginas.Empresa(host);
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        host.Con(db =>
        {
            // Issued by the company with PPD and FormaPago 99, and dated inside the month queried
            // below.
            db.Cfdis.Add(new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = uuid, RfcEmisor = empresa.Rfc, RfcReceptor = "XAXX010101000",
                NombreReceptor = "Cliente a credito", TipoComprobante = "I", MetodoPago = "PPD", FormaPago = "99",
                Fecha = new DateTime(2025, 3, 10), Subtotal = 100m, Total = 116m, Moneda = "MXN", Estado = EstadoCfdi.Descargado,
            });
            return db.SaveChanges();
        });
        using var cliente = await host.ClienteConSesionAsync();

        // Filtrado=true applies the filters, and the month's range contains the invoice date.
        var html = await cliente.GetStringAsync(
            $"/Reportes/EstadoCuenta?Filtrado=true&EmpresaIds={empresa.Id}&FechaInicio=2025-03-01&FechaFin=2025-03-31");
        Assert.Contains(uuid, html);
        Assert.Contains("Cliente a credito", html);
        Assert.Contains("handler=Excel", html);
    }

    [Fact]
    public async Task UnRangoAlReves_SeAvisaYNoSeConsulta()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        // The start date is after the end date. The page shows the warning, and the same filters
        // sent to the Excel handler answer 400 instead of a file.
        var html = await cliente.GetStringAsync(
            $"/Reportes/Contabilizacion?Filtrado=true&EmpresaIds={empresa.Id}&FechaInicio=2025-03-31&FechaFin=2025-03-01");
        Assert.Contains("La fecha inicial no puede ser mayor que la final.", html);
        var excel = await cliente.GetAsync(
            $"/Reportes/Contabilizacion?handler=Excel&Filtrado=true&EmpresaIds={empresa.Id}&FechaInicio=2025-03-31&FechaFin=2025-03-01");
        Assert.Equal(HttpStatusCode.BadRequest, excel.StatusCode);
    }

    [Fact]
    public async Task DeterminacionGuardaElMetodoDelEjercicio()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        // The handler URL is the page URL plus handler=Metodo. The company and Anio in the query
        // therefore decide which ConfiguracionesIva row is written.
        var pagina = $"/Reportes/DeterminacionIva?EmpresaId={empresa.Id}&Anio=2025&Mes=3&Pestana=resumen";

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["metodo"] = nameof(MetodoIva.ProporcionMensual) }, pagina + "&handler=Metodo");

        // Success redirects back to the page for the same company, and the stored method is the
        // one named in the form.
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Equal(MetodoIva.ProporcionMensual, host.Con(db =>
            db.ConfiguracionesIva.Single(c => c.EmpresaId == empresa.Id && c.Ejercicio == 2025).Metodo));
        Assert.Contains($"EmpresaId={empresa.Id}", respuesta.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task IvaGuardaElDestinoDeUnRecibidoDesdeLaLista()
    {
        var empresa = SiembraPaginas.Empresa(host);
        var cfdiId = host.Con(db =>
        {
            // RfcReceptor is the company, so this invoice sits on the received side of the month
            // being viewed.
            var cfdi = new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = Guid.NewGuid().ToString().ToUpperInvariant(), RfcEmisor = "AAA010101AAA",
                RfcReceptor = empresa.Rfc, NombreEmisor = "Proveedor", TipoComprobante = "I", MetodoPago = "PUE", FormaPago = "03",
                Fecha = new DateTime(2025, 3, 12), Subtotal = 50m, Total = 58m, Moneda = "MXN", Estado = EstadoCfdi.Descargado,
            };
            db.Cfdis.Add(cfdi);
            db.SaveChanges();
            return cfdi.Id;
        });
        using var cliente = await host.ClienteConSesionAsync();
        // The Ver* parameters name the list cell that was opened: company, year, month, side and
        // figure.
        var lista = $"/Reportes/Iva?Filtrado=true&EmpresaIds={empresa.Id}&Anio=2025&Mes=3"
            + $"&VerEmpresa={empresa.Id}&VerAnio=2025&VerMes=3&VerLado=Recibido&VerCifra=Iva16";

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, lista,
            new() { ["cfdiId"] = cfdiId.ToString(), ["destino"] = nameof(DestinoIva.Exento) }, lista + "&handler=Decision");

        // The decision is stored per CFDI, and the redirect lands on the list anchor.
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.Equal(DestinoIva.Exento, host.Con(db => db.DecisionesIvaCfdi.Single(d => d.CfdiId == cfdiId).Destino));
        Assert.Contains("#lista-iva", respuesta.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task IvaSinCeldaElegidaNoGuardaDecisiones()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Reportes/Iva?Filtrado=true&EmpresaIds={empresa.Id}&Anio=2025&Mes=3";

        // Without Ver* parameters the request is refused for the missing cell, with 400 and a
        // plain-text reason, whatever cfdiId is sent.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["cfdiId"] = "1", ["incluir"] = "false" }, pagina + "&handler=Decision");

        Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
        Assert.Equal("Falta la celda de la lista.", await respuesta.Content.ReadAsStringAsync());
    }
}
