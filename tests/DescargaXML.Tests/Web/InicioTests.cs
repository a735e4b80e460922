/*
 * Runs the application with its real licence check against the test servers and with Hangfire
 * processing jobs, then checks startup on SQLite and the licence gate. HostLicenciaReal starts and
 * stops those servers through IAsyncLifetime and points the licence URL at them, and both test
 * classes take it as a class fixture. Without a registered licence the administrator is sent to
 * /Licencia from every page and registration is refused. A user with a second factor still
 * completes sign-in and then meets the same gate.
 */
using System.Net;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Security;
using DescargaXML.Tests.Externos;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

/// <summary>The product's own licence check, with the licence server stand-in refusing, and the Hangfire servers on.</summary>
public sealed class HostLicenciaReal : HostWeb, IAsyncLifetime
{
    public ServidoresDePrueba Servidores { get; } = new();
    protected override bool LicenciaReal => true;
    protected override string UrlLicencias => Servidores.Url + "/";
    protected override bool ProcesarJobs => true;

    public Task InitializeAsync() => Servidores.InitializeAsync();
    Task IAsyncLifetime.DisposeAsync() => Servidores.DisposeAsync();
}

[Collection(ColeccionWeb.Nombre)]
public class InicioTests(HostLicenciaReal host) : IClassFixture<HostLicenciaReal>
{
    [Fact]
    public async Task ElArranqueCompletaSobreSqlite()
    {
        using var cliente = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/Login")).StatusCode);

        // Startup must have created a protected administrator, a licence row and the recurring
        // jobs in Hangfire storage.
        Assert.True(host.Con(db => db.Usuarios.Any(u => u.NombreUsuario == HostWeb.Admin && u.Protegido)));
        Assert.True(host.Con(db => db.LicenciasInstalacion.Any()));
        var almacen = host.Services.GetRequiredService<JobStorage>();
        using (var conexion = almacen.GetConnection())
            Assert.NotEmpty(conexion.GetRecurringJobs());
        // Servers register themselves asynchronously, so the count is polled every 100 ms for up
        // to 300 rounds, about 30 seconds, before the test expects exactly five.
        for (var i = 0; i < 300 && almacen.GetMonitoringApi().Servers().Count < 5; i++)
            await Task.Delay(100);
        Assert.Equal(5, almacen.GetMonitoringApi().Servers().Count);
    }
}

[Collection(ColeccionWeb.Nombre)]
public class LicenciaSinRegistroTests(HostLicenciaReal host) : IClassFixture<HostLicenciaReal>
{
    [Fact]
    public async Task SinRegistroElAdministradorVaALicenciaYElServidorRechaza()
    {
        using var cliente = await host.ClienteConSesionAsync();

        // Both the root and the CFDI list must redirect to /Licencia, and the location header is
        // compared exactly as sent.
        Assert.Equal("/Licencia", (await cliente.GetAsync("/")).Headers.Location?.OriginalString);
        Assert.Equal("/Licencia", (await cliente.GetAsync("/Cfdis")).Headers.Location?.OriginalString);
        Assert.Contains("no está registrada", WebUtility.HtmlDecode(await cliente.GetStringAsync("/Licencia")));

        var registro = await HostWeb.EnviarFormularioAsync(cliente, "/Licencia", [], "/Licencia?handler=Registrar");
        // The refusal may arrive either as a redirect or as the page rendered directly, so both
        // are accepted before the test looks for the message.
        var pagina = registro.StatusCode == HttpStatusCode.Redirect
            ? await cliente.GetStringAsync(registro.Headers.Location!.OriginalString)
            : await registro.Content.ReadAsStringAsync();
        Assert.Contains("no emite licencias", WebUtility.HtmlDecode(pagina));
        Assert.Equal("/Licencia", (await cliente.GetAsync("/")).Headers.Location?.OriginalString);

        // A user with a second factor finishes signing in while the licence is blocked.
        var secreto = DescargaXML.Core.Security.Totp.GenerarSecreto();
        var id = host.Con(db =>
        {
            var usuario = new DescargaXML.Core.Dominio.Usuario { NombreUsuario = "admin2", Activo = true, Rol = DescargaXML.Core.Dominio.RolUsuario.Administrador };
            usuario.PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<DescargaXML.Core.Dominio.Usuario>().HashPassword(usuario, "Clave#segura3");
            db.Usuarios.Add(usuario);
            db.SaveChanges();
            return usuario.Id;
        });
        using (var alcance = host.Services.CreateScope())
            Assert.True((await alcance.ServiceProvider.GetRequiredService<DescargaXML.Core.Acceso.ServicioSegundoFactor>()
                .ActivarAsync(id, secreto, DescargaXML.Core.Security.Totp.Calcular(secreto, DescargaXML.Core.Security.Totp.Paso(DateTimeOffset.UtcNow)), null, default)).Exito);
        using var conFactor = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await HostWeb.EnviarFormularioAsync(conFactor, "/Login", new() { ["Usuario"] = "admin2", ["Password"] = "Clave#segura3" });
        // The login code is computed for the next step, so it differs from the code already spent
        // on activation, and the server has to accept a step one ahead.
        var codigo = DescargaXML.Core.Security.Totp.Calcular(secreto, DescargaXML.Core.Security.Totp.Paso(DateTimeOffset.UtcNow) + 1);
        Assert.Equal(HttpStatusCode.Redirect, (await HostWeb.EnviarFormularioAsync(conFactor, "/Login/Codigo", new() { ["Codigo"] = codigo })).StatusCode);
        Assert.Equal("/Licencia", (await conFactor.GetAsync("/")).Headers.Location?.OriginalString);
    }
}
