using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Licencias;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Pelterio.Licencias.Cliente.Estado;

namespace DescargaXML.Tests.Web;

/// <summary>
/// The web app's own Program over a SQLite file of its own (the stand-in database), with its
/// Development settings. By default the host replaces IEstadoLicencia with a valid licence, so
/// page tests start behind the licence check; <see cref="LicenciaReal"/> keeps the product's.
/// </summary>
public class HostWeb : WebApplicationFactory<DescargaXML.Web.MiddlewareLicencia>
{
    public const string Admin = "admin";
    public const string ClaveAdmin = "Prueba#2026-admin";

    private readonly string _carpeta = Directory.CreateTempSubdirectory("web").FullName;

    static HostWeb()
    {
        Environment.SetEnvironmentVariable("DESCARGAXML_MASTER_KEY", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Environment.SetEnvironmentVariable("DESCARGAXML_ADMIN_PASSWORD", ClaveAdmin);
    }

    protected virtual bool LicenciaReal => false;
    protected virtual string UrlLicencias => "http://127.0.0.1:9/";
    protected virtual bool ProcesarJobs => false;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:AppDb", $"Data Source={Path.Combine(_carpeta, "app.db")}");
        builder.UseSetting("BaseDatos:Proveedor", "Sqlite");
        builder.UseSetting("Hangfire:ProcesarJobs", ProcesarJobs.ToString());
        builder.UseSetting("Almacen:Raiz", Path.Combine(_carpeta, "almacen"));
        builder.UseSetting("Respaldos:Carpeta", Path.Combine(_carpeta, "respaldos"));
        builder.UseSetting("Avisos:CarpetaCorreos", Path.Combine(_carpeta, "correos"));
        builder.UseSetting("PortalSat:CarpetaNavegador", Path.Combine(_carpeta, "navegador"));
        builder.UseSetting("Licenciamiento:UrlServidor", UrlLicencias);
        if (!LicenciaReal)
            builder.ConfigureTestServices(s => s.AddScoped<IEstadoLicencia, LicenciaVigente>());
    }

    /// <summary>A context on the host's database, in a scope of its own.</summary>
    public T Con<T>(Func<AppDbContext, T> accion)
    {
        using var alcance = Services.CreateScope();
        return accion(alcance.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>A client that keeps cookies and does not follow redirects, signed in through /Login.</summary>
    public async Task<HttpClient> ClienteConSesionAsync(string usuario = Admin, string clave = ClaveAdmin)
    {
        var cliente = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var respuesta = await EnviarFormularioAsync(cliente, "/Login", new() { ["Usuario"] = usuario, ["Password"] = clave });
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        return cliente;
    }

    /// <summary>GETs the page, takes its antiforgery token and posts the fields to it (or to <paramref name="accion"/>).</summary>
    public static async Task<HttpResponseMessage> EnviarFormularioAsync(HttpClient cliente, string pagina,
        Dictionary<string, string> campos, string? accion = null)
    {
        var html = await cliente.GetStringAsync(pagina);
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
        if (!token.Success)
            token = Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"");
        Assert.True(token.Success, $"{pagina} has no antiforgery token");
        campos["__RequestVerificationToken"] = WebUtility.HtmlDecode(token.Groups[1].Value);
        return await cliente.PostAsync(accion ?? pagina, new FormUrlEncodedContent(campos));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            try { Directory.Delete(_carpeta, recursive: true); } catch (IOException) { }
    }

    private sealed class LicenciaVigente : IEstadoLicencia
    {
        public Task<EstadoLicenciaActual> ObtenerEstadoAsync(CancellationToken ct) => Task.FromResult(
            new EstadoLicenciaActual(EstadoLicencia.Vigente, MotivoLicencia.Ninguno, "Licencia vigente.", null, null, true, 0, null, null, null));
    }
}

/// <summary>The web tests share one host and run one after another.</summary>
[CollectionDefinition(Nombre)]
public sealed class ColeccionWeb : ICollectionFixture<HostWeb>
{
    public const string Nombre = "Web";
}
