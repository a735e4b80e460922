/*
 * Requests every routed page as a signed-in user and expects 200 from each. A page that errors,
 * redirects or is missing therefore fails its own theory case, and that case names the route.
 */
using System.Net;

namespace DescargaXML.Tests.Web;

/// <summary>Every page the web app routes answers a signed-in administrator (behind the licence check).</summary>
[Collection(ColeccionWeb.Nombre)]
public class RutasTests(HostWeb host)
{
    [Theory]
    [InlineData("/"), InlineData("/Actualizaciones"), InlineData("/Asignacion"), InlineData("/Portal/Bitacora"), InlineData("/BuzonTributario")]
    [InlineData("/Cfdis"), InlineData("/Cfdis/Cargar"), InlineData("/Cfdis/Detallado"), InlineData("/Cfdis/Retenciones")]
    [InlineData("/Configuracion"), InlineData("/Configuracion/BitacoraMcp"), InlineData("/Configuracion/BitacoraSeguridad"), InlineData("/Configuracion/Certificado")]
    [InlineData("/Configuracion/ConexionIa"), InlineData("/Configuracion/Correo"), InlineData("/Configuracion/FormatoAnalisis")]
    [InlineData("/Configuracion/ReglasFacilidad"), InlineData("/Constancias"), InlineData("/ContabilidadElectronica"), InlineData("/Contrapartes")]
    [InlineData("/Cuenta/Avisos"), InlineData("/Cuenta/Contrasena"), InlineData("/Cuenta/Datos"), InlineData("/Cuenta/SegundoFactor")]
    [InlineData("/Declaraciones"), InlineData("/DescargasSat"), InlineData("/DescargasSat/Nueva"), InlineData("/Despacho"), InlineData("/Documentos/Cargar")]
    [InlineData("/Efos"), InlineData("/Empresas"), InlineData("/Exportaciones"), InlineData("/Infonavit/Amortizaciones")]
    [InlineData("/Licencia"), InlineData("/Licencia/Contrato"), InlineData("/Opiniones"), InlineData("/Privacy")]
    [InlineData("/Reportes"), InlineData("/Reportes/Anticipos"), InlineData("/Reportes/AntiguedadSaldos"), InlineData("/Reportes/ConciliacionDalriren")]
    [InlineData("/Reportes/Contabilizacion"), InlineData("/Reportes/CruceContable"), InlineData("/Reportes/DeterminacionIva"), InlineData("/Reportes/DocumentosRelacionados")]
    [InlineData("/Reportes/EstadoCuenta"), InlineData("/Reportes/Ieps"), InlineData("/Reportes/IngresosDeclarados"), InlineData("/Reportes/IngresosEgresos")]
    [InlineData("/Reportes/Iva"), InlineData("/Reportes/Nomina"), InlineData("/Respaldos"), InlineData("/Usuarios")]
    [InlineData("/Validaciones"), InlineData("/VisorSat"), InlineData("/LicenciaBloqueada"), InlineData("/Error")]
    public async Task LaPaginaAbre(string ruta)
    {
        // Every case signs in with its own client, so no case depends on cookies left by another.
        using var cliente = await host.ClienteConSesionAsync();
        var respuesta = await cliente.GetAsync(ruta);
        // The message carries the numeric status and any Location header, so a redirect shows
        // where it pointed.
        Assert.True(respuesta.StatusCode == HttpStatusCode.OK, $"{ruta}: {(int)respuesta.StatusCode} {respuesta.Headers.Location}");
    }
}
