/*
 * Walks the company pages through a signed-in client. It covers the listing and profile, editing
 * with RFC validation, obligation exclusions that need a reason, and first-download scheduling
 * once the e.firma is complete. It also covers deletion through its background job with a backup,
 * and PDF recovery when nothing is missing. Each test seeds its own company and checks the
 * database through host.Con alongside the rendered text. Posts that fail validation answer 200
 * with the form, while accepted ones redirect.
 */
using System.Net;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Respaldos;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class EmpresasTests(HostWeb host)
{
    /// <summary>
    /// Both TextoAsync helpers HTML-decode the body so that accented messages can be compared as
    /// written.
    /// </summary>
    private static async Task<string> TextoAsync(HttpClient cliente, string pagina) =>
        WebUtility.HtmlDecode(await cliente.GetStringAsync(pagina));

    private static async Task<string> TextoAsync(HttpResponseMessage respuesta) =>
        WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());

    [Fact]
    public async Task ElListadoYElPerfilMuestranLaEmpresa()
    {
        var empresa = SiembraPaginas.Empresa(host, "Listado de empresas V2");
        using var cliente = await host.ClienteConSesionAsync();

        var lista = await TextoAsync(cliente, "/Empresas");
        Assert.Contains("Listado de empresas V2", lista);
        Assert.Contains(empresa.Rfc, lista);

        var perfil = await TextoAsync(cliente, $"/Empresas/Perfil?id={empresa.Id}");
        Assert.Contains(empresa.Rfc, perfil);
        // A freshly seeded company has no e.firma, and a value that has not been entered shows as
        // Sin capturar.
        Assert.Contains("La empresa no tiene e.firma cargada.", perfil);
        Assert.Contains("Sin capturar", perfil);
    }

    [Fact]
    public async Task EditarGuardaLaEmpresaYPideElRfc()
    {
        var empresa = SiembraPaginas.Empresa(host, "Por editar V2");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Empresas/Editar?id={empresa.Id}";
        Assert.Contains("Por editar V2", await TextoAsync(cliente, pagina));

        // Posted to the bare edit path with an empty Rfc, the form must come back with status 200
        // and the required-field message.
        var sinRfc = await HostWeb.EnviarFormularioAsync(cliente, "/Empresas/Editar",
            new() { ["Rfc"] = "", ["RazonSocial"] = "Nueva sin RFC", ["TipoDocumentoDalriren"] = "CFDI", ["SinAdd"] = "true" });
        Assert.Equal(HttpStatusCode.OK, sinRfc.StatusCode);
        Assert.Contains("El RFC es obligatorio.", await TextoAsync(sinRfc));

        // Sending Id targets the seeded company; the redirect and the new RazonSocial in the
        // database show that the edit was stored.
        var editada = await HostWeb.EnviarFormularioAsync(cliente, pagina, new()
        {
            ["Id"] = empresa.Id.ToString(), ["Rfc"] = empresa.Rfc, ["RazonSocial"] = "Editada V2",
            ["GuidEmpresaDalriren"] = "", ["TipoDocumentoDalriren"] = "CFDI", ["Activa"] = "true", ["ZonaFronteraNorte"] = "false",
        });
        Assert.Equal(HttpStatusCode.Redirect, editada.StatusCode);
        Assert.Equal("Editada V2", host.Con(db => db.Empresas.Single(e => e.Id == empresa.Id).RazonSocial));
    }

    [Fact]
    public async Task LasObligacionesPidenElMotivoYGuardanLaExclusion()
    {
        var empresa = SiembraPaginas.Empresa(host, "Obligaciones V2");
        // The ejercicio is today's year in Mexico time, so late on 31 December the test asks for
        // the year the Mexican calendar shows rather than the UTC one.
        var ejercicio = HoraMexico.DesdeUtc(DateTime.UtcNow).Year;
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Empresas/Obligaciones?id={empresa.Id}&ejercicio={ejercicio}";
        var html = await TextoAsync(cliente, pagina);
        Assert.Contains("Obligaciones V2", html);
        Assert.Contains("DIOT", html);

        var accion = $"/Empresas/Obligaciones?id={empresa.Id}&handler=Guardar";
        // An empty Nota must be refused: the redirect carries the request for a reason, and no
        // exclusion row is written.
        var sinMotivo = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["Ejercicio"] = ejercicio.ToString(), ["Obligacion"] = nameof(ObligacionEvaluada.Diot), ["ReglaId"] = "", ["Nota"] = "" }, accion);
        Assert.Equal(HttpStatusCode.Redirect, sinMotivo.StatusCode);
        Assert.Contains("escribe una nota con el motivo", await TextoAsync(cliente, sinMotivo.Headers.Location!.OriginalString));
        Assert.False(host.Con(db => db.ExclusionesObligacion.Any(e => e.EmpresaId == empresa.Id)));

        // With a note, the DIOT exclusion is stored for this ejercicio, and the page then marks
        // the obligation as not evaluated.
        var conMotivo = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["Ejercicio"] = ejercicio.ToString(), ["Obligacion"] = nameof(ObligacionEvaluada.Diot), ["ReglaId"] = "", ["Nota"] = "Sin operaciones con terceros" }, accion);
        Assert.Equal(HttpStatusCode.Redirect, conMotivo.StatusCode);
        Assert.True(host.Con(db => db.ExclusionesObligacion.Any(e =>
            e.EmpresaId == empresa.Id && e.Ejercicio == ejercicio && e.Obligacion == ObligacionEvaluada.Diot && e.Nota == "Sin operaciones con terceros")));
        Assert.Contains("No se evalúa", await TextoAsync(cliente, pagina));
    }

    [Fact]
    public async Task LasObligacionesAbrenConUnaReglaSinTope()
    {
        var empresa = SiembraPaginas.Empresa(host, "Regla sin tope V2");
        var usuario = SiembraPaginas.UsuarioId(host);
        // The exclusion points at a new rule through its navigation property, so a single
        // SaveChanges inserts both rows.
        host.Con(db =>
        {
            // Only the key, name, year, person type and obligations are set; every other field of
            // the rule keeps its default.
            var regla = new ReglaFacilidad { Clave = "SIN-TOPE-V2", Nombre = "Sin tope V2", Ejercicio = 2020, Persona = PersonaRegla.Moral, Obligaciones = ObligacionesRegla.Diot };
            db.ExclusionesObligacion.Add(new ExclusionObligacion
            {
                EmpresaId = empresa.Id, Ejercicio = 2020, Obligacion = ObligacionEvaluada.Diot, Regla = regla, CreadoPorId = usuario, CreadoUtc = DateTime.UtcNow,
            });
            return db.SaveChanges();
        });
        using var cliente = await host.ClienteConSesionAsync();

        // The page must render for 2020 and still show the exclusion as not evaluated.
        Assert.Contains("No se evalúa", await SiembraPaginas.LeerAsync(cliente, $"/Empresas/Obligaciones?id={empresa.Id}&ejercicio=2020"));
    }

    [Fact]
    public async Task LaPrimeraDescargaPideUnDocumentoYProgramaElPlan()
    {
        var empresa = SiembraPaginas.Empresa(host, "Primera descarga V2");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Empresas/PrimeraDescarga?id={empresa.Id}";
        Assert.Contains("no tiene la e.firma completa", await TextoAsync(cliente, pagina));

        // Non-empty certificate, key and encrypted password columns are enough for the page to
        // offer scheduling instead of the incomplete e.firma notice.
        host.Con(db =>
        {
            var fila = db.Empresas.Single(e => e.Id == empresa.Id);
            fila.CertificadoCer = [1];
            fila.LlavePrivadaKey = [1];
            fila.PasswordLlaveCifrada = "cifrada";
            return db.SaveChanges();
        });
        Assert.Contains("Programar descarga", await TextoAsync(cliente, pagina));

        // Hangfire's log provider is process-wide: another host of this test run may have left it on its disposed logger.
        Hangfire.Logging.LogProvider.SetCurrentLogProvider(new Hangfire.AspNetCore.AspNetCoreLogProvider(host.Services.GetRequiredService<ILoggerFactory>()));
        var accion = $"/Empresas/PrimeraDescarga?id={empresa.Id}&handler=Programar";
        // Without a Tipos field no document type is chosen, so the form re-renders with 200 and
        // the message.
        var sinTipos = await HostWeb.EnviarFormularioAsync(cliente, pagina, new() { ["IncluirAnioActual"] = "true" }, accion);
        Assert.Equal(HttpStatusCode.OK, sinTipos.StatusCode);
        Assert.Contains("Elige al menos un documento.", await TextoAsync(sinTipos));

        // A single type, Constancia, with both year options off still schedules a plan: a
        // PrimerasDescargasPortal row appears and the page names the document.
        var programada = await HostWeb.EnviarFormularioAsync(cliente, pagina,
            new() { ["Tipos[0]"] = nameof(TipoDocumentoPortalSat.Constancia), ["IncluirAnioActual"] = "false", ["IncluirAnioAnterior"] = "false" }, accion);
        Assert.Equal(HttpStatusCode.Redirect, programada.StatusCode);
        Assert.True(host.Con(db => db.PrimerasDescargasPortal.Any(r => r.EmpresaId == empresa.Id && r.TipoDocumento == TipoDocumentoPortalSat.Constancia)));
        Assert.Contains("Constancia de situación fiscal", await TextoAsync(cliente, pagina));
    }

    [Fact]
    public async Task EliminarLaEmpresaLaRespaldaYLaBorra()
    {
        var empresa = SiembraPaginas.Empresa(host, "Por eliminar V2");
        // The backup folder from OpcionesRespaldos is created beforehand so that the directory
        // exists when the deletion job writes its backup.
        Directory.CreateDirectory(host.Services.GetRequiredService<IOptions<OpcionesRespaldos>>().Value.Carpeta);
        using var cliente = await host.ClienteConSesionAsync();
        // The Hangfire log provider is reset for the same reason as in the first-download test,
        // since this request also goes through Hangfire.
        Hangfire.Logging.LogProvider.SetCurrentLogProvider(new Hangfire.AspNetCore.AspNetCoreLogProvider(host.Services.GetRequiredService<ILoggerFactory>()));
        var pagina = $"/Empresas/Editar?id={empresa.Id}";
        // The RFC is sent in the rfc field to the EliminarEmpresa handler; the request is only
        // recorded, and the redirect comes back before anything is deleted.
        var pedida = await HostWeb.EnviarFormularioAsync(cliente, pagina, new() { ["rfc"] = empresa.Rfc }, pagina + "&handler=EliminarEmpresa");
        Assert.Equal(HttpStatusCode.Redirect, pedida.StatusCode);

        // The web tests' host runs no Hangfire server: the job runs here, as the queue would run it.
        using (var alcance = host.Services.CreateScope())
            await alcance.ServiceProvider.GetRequiredService<EliminacionEmpresaJob>()
                .EjecutarAsync(host.Con(db => db.SolicitudesEliminacionEmpresa.Single(s => s.EmpresaId == empresa.Id).Id), default);

        // After the job, the company row is gone and the backups page lists a backup named after
        // its RFC, with a database download.
        Assert.False(host.Con(db => db.Empresas.Any(e => e.Id == empresa.Id)));
        var respaldos = await TextoAsync(cliente, "/Respaldos");
        Assert.Contains("Antes de eliminar " + empresa.Rfc, respaldos);
        Assert.Contains("Descargar base", respaldos);
    }

    [Fact]
    public async Task RecuperarPdfRevisaLaEmpresaSinFaltantes()
    {
        var empresa = SiembraPaginas.Empresa(host, "Recuperar PDF V2");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Empresas/RecuperarPdf?id={empresa.Id}";
        var html = await TextoAsync(cliente, pagina);
        Assert.Contains("Recuperar PDF V2", html);
        Assert.Contains("Todos los PDF de esta empresa están en el almacén.", html);

        // Programar is posted with no fields; with nothing missing it redirects without adding any
        // download row and keeps showing the same message.
        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina, [], $"/Empresas/RecuperarPdf?id={empresa.Id}&handler=Programar");
        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.False(host.Con(db => db.PrimerasDescargasPortal.Any(r => r.EmpresaId == empresa.Id)));
        Assert.Contains("Todos los PDF de esta empresa están en el almacén.", await TextoAsync(cliente, respuesta.Headers.Location!.OriginalString));
    }
}
