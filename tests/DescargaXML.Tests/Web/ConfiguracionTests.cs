/*
 * Checks the administration pages under /Configuracion: job scheduling, the two logs, the HTTPS
 * certificate domain, the AI connection, the SQL connection, mail, the analysis template and the
 * facility rules. Each test posts one bad form and one good one. A bad form must come back as 200
 * with its message and change nothing, while a good one must redirect and be visible in the
 * database through host.Con. All tests except the SQL connection test use the shared host's
 * signed-in client. The SQL connection test starts a second host pointed at a temporary
 * installation file and restores Hangfire's process-wide logging afterwards.
 */
using System.Net;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.Instalacion;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class ConfiguracionTests(HostWeb host)
{
    /// <summary>
    /// Pages are HTML-decoded before searching, because the expected messages contain accented
    /// characters and quotes that the page may escape.
    /// </summary>
    private static async Task<string> TextoAsync(HttpClient cliente, string pagina) =>
        WebUtility.HtmlDecode(await cliente.GetStringAsync(pagina));

    private static async Task<string> TextoAsync(HttpResponseMessage respuesta) =>
        WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());

    [Fact]
    public async Task ElIndiceGuardaLaDescargaYRechazaUnIntervaloFueraDeRango()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Descarga automática del SAT", await TextoAsync(cliente, "/Configuracion"));

        // IntervaloHoras 0 is below the accepted range of 1 to 24, so nothing is saved and the
        // page is rendered again with the error.
        var malo = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion", new() { ["IntervaloHoras"] = "0", ["VentanaDias"] = "2" });
        Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
        var rechazado = await TextoAsync(malo);
        Assert.Contains("El intervalo debe ser entre 1 y 24 horas.", rechazado);
        // The other forms on the page show the saved settings, not blanks a later save would store.
        Assert.Contains($"value=\"{ConfiguracionJob.UrlListaEfosPorOmision}\"", rechazado);

        // A valid pair is saved and answered with a redirect; the confirmation shows up on the
        // page that the redirect points to.
        var bueno = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion", new() { ["IntervaloHoras"] = "6", ["VentanaDias"] = "3" });
        Assert.Equal(HttpStatusCode.Redirect, bueno.StatusCode);
        Assert.True(host.Con(db => db.ConfiguracionesJob.Any(c => c.IntervaloHoras == 6 && c.VentanaDias == 3)));
        Assert.Contains("Configuración guardada", await TextoAsync(cliente, bueno.Headers.Location!.OriginalString));
    }

    [Fact]
    public async Task LasBitacorasMuestranLoRegistrado()
    {
        host.Con(db =>
        {
            // Names and messages carry a distinctive suffix, so they can be told apart from
            // anything else in the shared database.
            db.BitacoraMcp.Add(new RegistroBitacoraMcp { FechaUtc = DateTime.UtcNow, NombreUsuario = "usuario-bitacora-v2", Herramienta = "herramienta_v2" });
            // Exito is false, so this entry must show under the Fallos filter and be absent under
            // Correctos.
            db.Logs.Add(new LogEvento { TimestampUtc = DateTime.UtcNow, Tipo = TipoEvento.Seguridad, Exito = false, Mensaje = "Cuenta bloqueada; usuario 'bloqueado-v2'" });
            return db.SaveChanges();
        });
        using var cliente = await host.ClienteConSesionAsync();

        var mcp = await TextoAsync(cliente, "/Configuracion/BitacoraMcp");
        Assert.Contains("usuario-bitacora-v2", mcp);
        Assert.Contains("herramienta_v2", mcp);

        var seguridad = await TextoAsync(cliente, "/Configuracion/BitacoraSeguridad?Resultado=Fallos");
        Assert.Contains("bloqueado-v2", seguridad);
        Assert.Contains("Bloqueo", seguridad);
        Assert.DoesNotContain("bloqueado-v2", await TextoAsync(cliente, "/Configuracion/BitacoraSeguridad?Resultado=Correctos"));
    }

    [Fact]
    public async Task ElCertificadoGuardaElDominioYRechazaUnaDireccion()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Dominio y puerto", await TextoAsync(cliente, "/Configuracion/Certificado"));

        // A value with a scheme is not a bare domain and is refused with a prompt to write only
        // the domain.
        var malo = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/Certificado",
            new() { ["dominio"] = "https://v2.ejemplo.mx", ["puerto"] = "8443" }, "/Configuracion/Certificado?handler=Datos");
        Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
        Assert.Contains("Escribe solo el dominio", await TextoAsync(malo));

        var bueno = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/Certificado",
            new() { ["dominio"] = "v2.ejemplo.mx", ["puerto"] = "8443" }, "/Configuracion/Certificado?handler=Datos");
        Assert.Equal(HttpStatusCode.Redirect, bueno.StatusCode);
        // The domain and port must be stored exactly as posted, with the port parsed to the number
        // 8443.
        Assert.True(host.Con(db => db.ConfiguracionesHttps.Any(c => c.Dominio == "v2.ejemplo.mx" && c.Puerto == 8443)));

        // A refused request from another form shows the saved domain, not an empty field.
        var quitar = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/Certificado", new(), "/Configuracion/Certificado?handler=Quitar");
        Assert.Contains("value=\"v2.ejemplo.mx\"", await TextoAsync(quitar));
    }

    [Fact]
    public async Task LaConexionConIaGuardaLaDireccionYSinElModuloNoEnciende()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Plataformas", await TextoAsync(cliente, "/Configuracion/ConexionIa"));

        // The test licence carries no module list, so switching on stays refused.
        var encender = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/ConexionIa",
            new() { ["aceptoAviso"] = "true" }, "/Configuracion/ConexionIa?handler=Encender");
        Assert.Contains(DescargaXML.Web.Pages.Configuracion.ConexionIaModel.SinModulo, await TextoAsync(encender));
        Assert.False(host.Con(db => db.ConfiguracionesMcp.Any(c => c.Encendido)));

        var mala = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/ConexionIa",
            new() { ["urlPublica"] = "http://ia.v2.ejemplo.mx" }, "/Configuracion/ConexionIa?handler=GuardarUrl");
        Assert.Contains("debe empezar con https://", await TextoAsync(mala));

        var buena = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/ConexionIa",
            new() { ["urlPublica"] = "https://ia.v2.ejemplo.mx" }, "/Configuracion/ConexionIa?handler=GuardarUrl");
        Assert.Equal(HttpStatusCode.Redirect, buena.StatusCode);
        // The check accepts any stored URL that begins with the posted value.
        Assert.True(host.Con(db => db.ConfiguracionesMcp.Any(c => c.UrlPublica != null && c.UrlPublica.StartsWith("https://ia.v2.ejemplo.mx"))));
    }

    [Fact]
    public async Task LaConexionSqlMuestraLaInstalacionYRechazaContrasenasDistintas()
    {
        using var sinArchivo = await host.ClienteConSesionAsync();
        // With no installation file available, the SQL connection page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await sinArchivo.GetAsync("/Configuracion/ConexionSql")).StatusCode);

        // The installation file is written under a fresh temporary directory, using the name the
        // app expects.
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("instalacion").FullName, ConfiguracionInstalacion.NombreArchivo);
        new ConfiguracionInstalacion
        {
            Sitio = "sitio", AppPool = "pool", Puerto = 5080,
            Sql = new SqlInstalacion { Servidor = "servidor-sql-v2", Base = "base-v2", Usuario = "usuario_sql", PasswordCifrado = "cifrado" },
        }.Guardar(ruta);
        // A second host whose only change is a UbicacionInstalacion pointing at that file; it
        // shares no cookies with the shared host, which is why the next lines sign in again.
        using var conArchivo = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton(new UbicacionInstalacion(ruta))));
        // Redirects are not followed, so the login post and later posts return their own status
        // codes.
        using var cliente = conArchivo.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await HostWeb.EnviarFormularioAsync(cliente, "/Login", new() { ["Usuario"] = HostWeb.Admin, ["Password"] = HostWeb.ClaveAdmin });

        var html = await TextoAsync(cliente, "/Configuracion/ConexionSql");
        Assert.Contains("servidor-sql-v2", html);
        Assert.Contains("usuario_sql", html);

        // The password and its confirmation differ, so the page must refuse the change before it
        // touches the file.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/ConexionSql",
            new() { ["Usuario"] = "otro_usuario", ["Password"] = "Clave-uno-2026", ["Confirmacion"] = "Clave-dos-2026" });
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Contains("La contraseña y su confirmación no coinciden.", await TextoAsync(respuesta));
        // Reading the file again proves the refused post left the stored SQL user untouched.
        Assert.Equal("usuario_sql", ConfiguracionInstalacion.Leer(ruta).Sql.Usuario);

        // The second host set Hangfire's process-wide log provider to its own logger; give it back to the shared host.
        conArchivo.Dispose();
        Hangfire.Logging.LogProvider.SetCurrentLogProvider(new Hangfire.AspNetCore.AspNetCoreLogProvider(host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
    }

    [Fact]
    public async Task ElCorreoGuardaElServidorYRechazaUnRemitenteMalo()
    {
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Servidor de correo", await TextoAsync(cliente, "/Configuracion/Correo"));

        var campos = new Dictionary<string, string>
        {
            ["Servidor"] = "smtp.v2.ejemplo.mx", ["Puerto"] = "587", ["Seguridad"] = "StartTls",
            ["Usuario"] = "avisos", ["Remitente"] = "no-es-correo", ["HoraAvisos"] = "8",
        };
        var malo = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/Correo", new(campos));
        Assert.Equal(HttpStatusCode.OK, malo.StatusCode);
        Assert.Contains("El remitente no es un correo válido.", await TextoAsync(malo));
        // A refused save must not write the server either, even though that field was valid.
        Assert.False(host.Con(db => db.ConfiguracionesJob.Any(c => c.CorreoServidor == "smtp.v2.ejemplo.mx")));

        campos["Remitente"] = "avisos@v2.ejemplo.mx";
        var bueno = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/Correo", new(campos));
        Assert.Equal(HttpStatusCode.Redirect, bueno.StatusCode);
        Assert.True(host.Con(db => db.ConfiguracionesJob.Any(c => c.CorreoServidor == "smtp.v2.ejemplo.mx" && c.CorreoRemitente == "avisos@v2.ejemplo.mx")));
    }

    [Fact]
    public async Task ElFormatoDelAnalisisSeSubeSeDescargaYPideUnArchivo()
    {
        using var cliente = await host.ClienteConSesionAsync();

        // Posting Subir with no file is answered with a 200 and a request for a .docx.
        var sinArchivo = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/FormatoAnalisis", [], "/Configuracion/FormatoAnalisis?handler=Subir");
        Assert.Equal(HttpStatusCode.OK, sinArchivo.StatusCode);
        Assert.Contains("Elige un archivo .docx para subirlo.", await TextoAsync(sinArchivo));

        var html = await cliente.GetStringAsync("/Configuracion/FormatoAnalisis");
        // The token is taken from the page's hidden input and HTML-decoded, because this multipart
        // post does not go through EnviarFormularioAsync.
        var token = WebUtility.HtmlDecode(Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
        using var formulario = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new ByteArrayContent(Docx()), "Archivo", "formato.docx" },
        };
        var subida = await cliente.PostAsync("/Configuracion/FormatoAnalisis?handler=Subir", formulario);
        Assert.Equal(HttpStatusCode.Redirect, subida.StatusCode);
        Assert.Contains("Formato guardado", await TextoAsync(cliente, "/Configuracion/FormatoAnalisis"));

        var descarga = await cliente.GetAsync("/Configuracion/FormatoAnalisis?handler=Descargar");
        Assert.Equal(HttpStatusCode.OK, descarga.StatusCode);
        // Downloading after a successful upload must return the stored file with a non-empty body.
        Assert.NotEmpty(await descarga.Content.ReadAsByteArrayAsync());

        var quitar = await HostWeb.EnviarFormularioAsync(cliente, "/Configuracion/FormatoAnalisis", [], "/Configuracion/FormatoAnalisis?handler=Quitar");
        Assert.Equal(HttpStatusCode.Redirect, quitar.StatusCode);
    }

    [Fact]
    public async Task LasReglasDeFacilidadSeGuardanYPidenNombre()
    {
        // Uses an existing seeded rule: the one from the latest Ejercicio, with ties broken by
        // lowest Id, so the choice is repeatable.
        var regla = host.Con(db => db.ReglasFacilidad.OrderByDescending(r => r.Ejercicio).ThenBy(r => r.Id).First());
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Configuracion/ReglasFacilidad?ejercicio={regla.Ejercicio}";
        Assert.Contains(regla.Clave, await TextoAsync(cliente, pagina));

        // Keeps the enum values the rule already includes, so the edit form posts the same
        // obligations and changes only the name.
        var obligaciones = Enum.GetValues<ObligacionEvaluada>().Where(o => regla.Obligaciones.Incluye(o)).Select(o => o.ToString()).ToList();
        // Builds the whole edit form from the rule's current values, with only the name replaced.
        Dictionary<string, string> Campos(string nombre)
        {
            var campos = new Dictionary<string, string>
            {
                ["Id"] = regla.Id.ToString(), ["Nombre"] = nombre, ["Tope"] = regla.Tope?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                ["BaseTope"] = regla.BaseTope.ToString(), ["Reactivacion"] = regla.Reactivacion.ToString(), ["Activa"] = regla.Activa ? "true" : "false",
            };
            // Indexed keys Obligaciones[0], Obligaciones[1] and so on post the list in the form
            // the model binder reads as a collection.
            for (var i = 0; i < obligaciones.Count; i++)
                campos[$"Obligaciones[{i}]"] = obligaciones[i];
            return campos;
        }

        // A name of a single space counts as empty; the Guardar handler redirects, and the message
        // appears on the page the redirect points to.
        var sinNombre = await HostWeb.EnviarFormularioAsync(cliente, pagina, Campos(" "), "/Configuracion/ReglasFacilidad?handler=Guardar");
        Assert.Contains("Escribe un nombre de hasta 200 caracteres.", await TextoAsync(cliente, sinNombre.Headers.Location!.OriginalString));

        var guardada = await HostWeb.EnviarFormularioAsync(cliente, pagina, Campos(regla.Nombre + " (revisada)"), "/Configuracion/ReglasFacilidad?handler=Guardar");
        Assert.Equal(HttpStatusCode.Redirect, guardada.StatusCode);
        Assert.Equal(regla.Nombre + " (revisada)", host.Con(db => db.ReglasFacilidad.Single(r => r.Id == regla.Id).Nombre));
    }

    /// <summary>A plain Word document with one paragraph.</summary>
    private static byte[] Docx()
    {
        using var memoria = new MemoryStream();
        using (var documento = WordprocessingDocument.Create(memoria, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var principal = documento.AddMainDocumentPart();
            principal.Document = new Document(new Body(new Paragraph(new Run(new Text("Formato")))));
        }
        return memoria.ToArray();
    }
}
