/*
 * Exercises the top-level pages and the shared layout with both signed-in and anonymous clients.
 * Tests that need a given role, or a fresh preference state, create their own user through
 * ServicioUsuarios and sign in as that user. Each test then checks both the rendered HTML and the
 * stored Usuarios row. Preference handlers are posted from the page they belong to, with volverA
 * naming where to return. Their effect is read back from the database and from the layout's CSS
 * classes.
 */
using System.Net;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DescargaXML.Tests.Web;

/// <summary>The pages directly under Pages/ and the shared layout.</summary>
[Collection(ColeccionWeb.Nombre)]
public class RaizTests(HostWeb host)
{
    private const string Clave = "Clave-raiz-2026";

    private static async Task<string> TextoAsync(HttpClient cliente, string pagina) =>
        WebUtility.HtmlDecode(await cliente.GetStringAsync(pagina));

    private static async Task<string> TextoAsync(HttpResponseMessage respuesta) =>
        WebUtility.HtmlDecode(await respuesta.Content.ReadAsStringAsync());

    /// <summary>
    /// Creates a user with the given role through ServicioUsuarios, with
    /// SiembraPaginas.UsuarioId(host) as the creator, and reads the new id back by name. Each test
    /// passes its own name, because Single throws when two rows match.
    /// </summary>
    private async Task<int> UsuarioAsync(string nombre, RolUsuario rol)
    {
        using var alcance = host.Services.CreateScope();
        var usuarios = alcance.ServiceProvider.GetRequiredService<ServicioUsuarios>();
        var resultado = await usuarios.CrearAsync(nombre, Clave, Clave,
            new DatosUsuario("Raiz", "De Prueba", null, null, null, rol, null),
            SiembraPaginas.UsuarioId(host), CancellationToken.None);
        Assert.True(resultado.Exito, resultado.Error);
        return host.Con(db => db.Usuarios.Single(u => u.NombreUsuario == nombre).Id);
    }

    /// <summary>
    /// Moves through three states. With no default company yet the page shows a chooser. With a
    /// default and no invoices it shows an empty dashboard. With one issued invoice it lists top
    /// clients.
    /// </summary>
    [Fact]
    public async Task ElInicioMuestraElTableroDeLaEmpresaElegida()
    {
        var id = await UsuarioAsync("inicio-v1", RolUsuario.Administrador);
        var empresa = SiembraPaginas.Empresa(host, "Tablero Uno SA");
        using var cliente = await host.ClienteConSesionAsync("inicio-v1", Clave);

        var eleccion = await TextoAsync(cliente, "/");
        Assert.Contains("Elige una empresa", eleccion);
        Assert.Contains("Tablero Uno SA", eleccion);
        Assert.Contains("Ayuda de esta página", eleccion);
        Assert.Contains("Administración", eleccion);

        // The form goes to the EmpresaPredeterminada handler. Success is a redirect, with the
        // chosen id saved as the user's default company.
        var guardar = await HostWeb.EnviarFormularioAsync(cliente, "/",
            new() { ["empresaId"] = empresa.Id.ToString(), ["volverA"] = "/" }, "/Preferencias?handler=EmpresaPredeterminada");
        Assert.Equal(HttpStatusCode.Redirect, guardar.StatusCode);
        Assert.Equal(empresa.Id, host.Con(db => db.Usuarios.Single(u => u.Id == id).EmpresaPredeterminadaId));

        // vista=recibidos selects the received view. With nothing stored, it shows the empty-state
        // text and the received-use section.
        var tablero = await TextoAsync(cliente, "/?vista=recibidos");
        Assert.Contains("<h1>Tablero Uno SA</h1>", tablero);
        Assert.Contains("Sin movimientos", tablero);
        Assert.Contains("Uso del CFDI (recibidas)", tablero);
        Assert.Contains("dx-tablero-datos", tablero);

        host.Con(db =>
        {
            // RfcEmisor is the company's own RFC, so this is an issued invoice and its receiver
            // shows up as a client in the default view.
            db.Cfdis.Add(new CfdiDescargado
            {
                EmpresaId = empresa.Id, Uuid = Guid.NewGuid().ToString(), RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AB1",
                NombreReceptor = "Cliente Tablero", TipoComprobante = "I", Fecha = DateTime.Today, MetodoPago = "PUE",
                Subtotal = 1000m, Total = 1160m, Moneda = "MXN", Estado = EstadoCfdi.Descargado,
            });
            return db.SaveChanges();
        });
        var emitidos = await TextoAsync(cliente, "/");
        Assert.Contains("Top 10 clientes", emitidos);
        Assert.Contains("CLI010101AB1 — Cliente Tablero", emitidos);
        // The client entry links to the CFDI list already filtered to this company.
        Assert.Contains("/Cfdis?Filtrado=true&EmpresaIds=" + empresa.Id, emitidos);
    }

    [Fact]
    public async Task SinEmpresasAsignadasElInicioLoDiceYElMenuNoTraeAdministracion()
    {
        await UsuarioAsync("sinempresas-v1", RolUsuario.Contador);
        using var cliente = await host.ClienteConSesionAsync("sinempresas-v1", Clave);
        var inicio = await TextoAsync(cliente, "/");
        Assert.Contains("No tienes empresas asignadas.", inicio);
        Assert.DoesNotContain("Administración", inicio);

        // Pages the role may not open redirect to /SinAcceso, and that page itself answers 403
        // with the explanation.
        var sinAcceso = await cliente.GetAsync("/Actualizaciones");
        Assert.StartsWith("/SinAcceso", sinAcceso.Headers.Location?.PathAndQuery);
        var pagina = await cliente.GetAsync("/SinAcceso");
        Assert.Equal(HttpStatusCode.Forbidden, pagina.StatusCode);
        Assert.Contains("no tiene permiso", await TextoAsync(pagina));
    }

    [Fact]
    public async Task LasPreferenciasDelMenuSeGuardanYRechazanUnaPosicionInexistente()
    {
        var id = await UsuarioAsync("menu-v1", RolUsuario.Contador);
        using var cliente = await host.ClienteConSesionAsync("menu-v1", Clave);
        // A new user starts with the menu at the top.
        Assert.Contains("dx-menu-arriba", await TextoAsync(cliente, "/Privacy"));

        // A value outside the enum does not bind, so nothing but the default is saved.
        await HostWeb.EnviarFormularioAsync(cliente, "/Privacy",
            new() { ["posicion"] = "7", ["volverA"] = "/Privacy" }, "/Preferencias?handler=PosicionMenu");
        Assert.Equal(PosicionMenu.Arriba, host.Con(db => db.Usuarios.Single(u => u.Id == id).PosicionMenu));

        var buena = await HostWeb.EnviarFormularioAsync(cliente, "/Privacy",
            new() { ["posicion"] = "Izquierda", ["volverA"] = "/Privacy" }, "/Preferencias?handler=PosicionMenu");
        // A valid enum name is saved, and the response redirects to volverA.
        Assert.Equal("/Privacy", buena.Headers.Location?.OriginalString);
        Assert.Equal(PosicionMenu.Izquierda, host.Con(db => db.Usuarios.Single(u => u.Id == id).PosicionMenu));
        Assert.Contains("dx-menu-izquierda", await TextoAsync(cliente, "/Privacy"));

        var encoger = await HostWeb.EnviarFormularioAsync(cliente, "/Privacy",
            new() { ["encogido"] = "true" }, "/Preferencias?handler=MenuEncogido");
        // Collapsing answers 204 without a redirect, yet the next page load renders the collapsed
        // menu class.
        Assert.Equal(HttpStatusCode.NoContent, encoger.StatusCode);
        Assert.Contains("dx-menu-encogido", await TextoAsync(cliente, "/Privacy"));

        // A plain GET of /Preferencias only redirects to /.
        Assert.Equal("/", (await cliente.GetAsync("/Preferencias")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task ActualizacionesEnUnaCopiaDePruebaNoAplicaNada()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = await TextoAsync(cliente, "/Actualizaciones");
        Assert.Contains("copia de prueba", pagina);
        Assert.Contains("Muestra las versiones de Control Agent que PELTERIO publicó", pagina);

        var sinVersion = await HostWeb.EnviarFormularioAsync(cliente, "/Actualizaciones",
            new() { ["version"] = "" }, "/Actualizaciones?handler=Aplicar");
        Assert.Equal(HttpStatusCode.OK, sinVersion.StatusCode);
        Assert.Contains("Elige una versión para aplicar.", await TextoAsync(sinVersion));

        var conVersion = await HostWeb.EnviarFormularioAsync(cliente, "/Actualizaciones",
            new() { ["version"] = "9.9.9" }, "/Actualizaciones?handler=Aplicar");
        Assert.Contains("Esta es una copia de prueba: aquí no se aplican actualizaciones.", await TextoAsync(conVersion));
    }

    [Fact]
    public async Task LaLicenciaSeMuestraYUnaClaveVaciaSeRechaza()
    {
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = await TextoAsync(cliente, "/Licencia");
        Assert.Contains("Activar con una clave", pagina);
        Assert.Contains("Registrar este equipo", pagina);

        var vacia = await HostWeb.EnviarFormularioAsync(cliente, "/Licencia",
            new() { ["Clave"] = "" }, "/Licencia?handler=Activar");
        Assert.Equal(HttpStatusCode.OK, vacia.StatusCode);
        // field-validation-error is the class ASP.NET Core's validation tag helpers put on a field
        // message. Its presence shows that the empty key failed model validation.
        Assert.Contains("field-validation-error", await TextoAsync(vacia));
    }

    [Fact]
    public async Task LasPaginasSueltasResponden()
    {
        using var anonimo = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Anonymous clients can open the paused-licence page, which renders with the login layout,
        // while /Privacy sends them to /Login.
        var bloqueada = await TextoAsync(anonimo, "/LicenciaBloqueada");
        Assert.Contains("Control Agent está en pausa", bloqueada);
        Assert.Contains("dx-login", bloqueada);
        Assert.StartsWith("/Login", (await anonimo.GetAsync("/Privacy")).Headers.Location?.PathAndQuery);
        // Static files are served without a session.
        foreach (var recurso in new[] { "/css/site.css", "/js/sitio.js", "/js/detalle-cfdi.js", "/js/tabla-fila.js",
                     "/js/pendientes.js", "/js/segundo-factor.js", "/lib/bootstrap/dist/css/bootstrap.min.css",
                     "/lib/bootstrap/dist/js/bootstrap.bundle.min.js", "/img/marca/control-agent-lockup-descriptor.svg" })
            Assert.Equal(HttpStatusCode.OK, (await anonimo.GetAsync(recurso)).StatusCode);

        var empresa = SiembraPaginas.Empresa(host, "Contrapartes SA");
        using var cliente = await host.ClienteConSesionAsync();
        Assert.Contains("Privacidad", await TextoAsync(cliente, "/Privacy"));
        Assert.Contains("Ocurrió un error", await TextoAsync(cliente, "/Error"));
        // A company with no stored invoices yields an empty JSON array.
        var contrapartes = await cliente.GetAsync($"/Contrapartes?empresaIds={empresa.Id}");
        Assert.Equal("application/json", contrapartes.Content.Headers.ContentType?.MediaType);
        Assert.Equal("[]", await contrapartes.Content.ReadAsStringAsync());

        // Logout is a POST with no fields of its own. It redirects to /Login, and afterwards the
        // same client is no longer admitted.
        var salida = await HostWeb.EnviarFormularioAsync(cliente, "/Privacy", [], "/Logout");
        Assert.Equal("/Login", salida.Headers.Location?.OriginalString);
        Assert.StartsWith("/Login", (await cliente.GetAsync("/Privacy")).Headers.Location?.PathAndQuery);
    }
}
