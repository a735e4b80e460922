/*
 * Covers the dispatch board of pending items. Every view must render the action areas, and a
 * manual item is stored and then found again in the filtered list. A missing title is refused, and
 * a company's recurring items are added, validated, deactivated and deleted from that company's
 * page. Handlers answer with redirects and show their messages on the page reached by the
 * redirect, so most checks read that page back.
 */
using System.Net;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Tests.Web;

[Collection(ColeccionWeb.Nombre)]
public class DespachoTests(HostWeb host)
{
    /// <summary>
    /// Each view name is sent as the Vista query value; all five must answer 200 and contain both
    /// the pend-atender and pend-nuevo elements.
    /// </summary>
    [Theory]
    [InlineData("resumen")]
    [InlineData("lista")]
    [InlineData("columnas")]
    [InlineData("calendario")]
    [InlineData("horas")]
    public async Task CadaVistaAbre(string vista)
    {
        SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();
        var respuesta = await cliente.GetAsync("/Despacho?Vista=" + vista);
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        var html = await respuesta.Content.ReadAsStringAsync();
        Assert.Contains("id=\"pend-atender\"", html);
        Assert.Contains("id=\"pend-nuevo\"", html);
    }

    [Fact]
    public async Task NuevoPendienteManualSeGuardaYSeVeEnLaLista()
    {
        var empresa = SiembraPaginas.Empresa(host, "Cliente con pendiente");
        using var cliente = await host.ClienteConSesionAsync();
        // Six hex digits of a new Guid make the title unique, so neither the database check nor
        // the list search can match an item left by another test on the shared host.
        var titulo = "Conciliar bancos " + Guid.NewGuid().ToString("N")[..6];

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Despacho?Vista=lista", new()
        {
            ["nuevoEmpresaId"] = empresa.Id.ToString(), ["nuevoTitulo"] = titulo, ["nuevoVence"] = "2030-01-31",
            ["nuevoSeveridad"] = nameof(SeveridadPendiente.Media), ["Vista"] = "lista", ["Alcance"] = "todos",
        }, "/Despacho?handler=NuevoManual");

        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        Assert.True(host.Con(db => db.Pendientes.Any(p => p.EmpresaId == empresa.Id && p.Titulo == titulo)));
        // The list is narrowed to this company and to the months 2029-01 through 2030-12, a window
        // that holds the due date 2030-01-31.
        var html = await cliente.GetStringAsync($"/Despacho?Vista=lista&Alcance=todos&EmpresaIds={empresa.Id}&Desde=2029-01&Hasta=2030-12");
        Assert.Contains(titulo, html);
    }

    [Fact]
    public async Task NuevoPendienteSinTituloNoSeGuarda()
    {
        var empresa = SiembraPaginas.Empresa(host);
        using var cliente = await host.ClienteConSesionAsync();

        var respuesta = await HostWeb.EnviarFormularioAsync(cliente, "/Despacho?Vista=lista", new()
        {
            ["nuevoEmpresaId"] = empresa.Id.ToString(), ["nuevoTitulo"] = "", ["nuevoVence"] = "2030-01-31",
            ["nuevoSeveridad"] = nameof(SeveridadPendiente.Media), ["Vista"] = "lista",
        }, "/Despacho?handler=NuevoManual");

        Assert.Equal(HttpStatusCode.Redirect, respuesta.StatusCode);
        // An empty title must leave the company with no pending items at all, while the page
        // reached by the redirect carries the message.
        Assert.False(host.Con(db => db.Pendientes.Any(p => p.EmpresaId == empresa.Id)));
        var final = WebUtility.HtmlDecode(await cliente.GetStringAsync(respuesta.Headers.Location!.OriginalString));
        Assert.Contains("Escribe el título.", final);
    }

    [Fact]
    public async Task LosRecurrentesSeGuardanDesactivanYBorranEnLaPaginaDelCliente()
    {
        var empresa = SiembraPaginas.Empresa(host, "Cliente con recurrentes");
        using var cliente = await host.ClienteConSesionAsync();
        var pagina = $"/Despacho/Cliente/{empresa.Id}?Vista=lista&Alcance=todos";
        // Today's Mexico date supplies the day of month and the weekday sent with every recurring
        // item; the expected "Se creó 1 pendiente" message relies on the rule falling due today.
        var hoy = VentanaPendientes.HoyMexico(TimeProvider.System);
        // Adds the Vista and Alcance fields that every post needs, posts to the named handler of
        // the company page, and returns the page reached by following the redirect by hand.
        async Task<string> Enviar(string accion, Dictionary<string, string> campos)
        {
            campos["Vista"] = "lista";
            campos["Alcance"] = "todos";
            var respuesta = await HostWeb.EnviarFormularioAsync(cliente, pagina, campos, $"/Despacho/Cliente/{empresa.Id}?handler={accion}");
            return await SiembraPaginas.LeerAsync(cliente, respuesta.Headers.Location!.OriginalString);
        }
        Dictionary<string, string> Datos(string titulo, string frecuencia, int anticipacion = 0) => new()
        {
            ["recTitulo"] = titulo, ["recSeveridad"] = "Media", ["recFrecuencia"] = frecuencia, ["recDia"] = hoy.Day.ToString(),
            ["recDiaSemana"] = hoy.DayOfWeek.ToString(), ["recAnticipacion"] = anticipacion.ToString(),
        };
        // Single requires exactly one recurring item with that title for the company, so the
        // titles used here must not repeat.
        int IdDe(string titulo) => host.Con(db => db.RecurrentesDespacho.Single(r => r.EmpresaId == empresa.Id && r.Titulo == titulo).Id);

        Assert.Contains("Recurrente agregado. Se creó 1 pendiente.", await Enviar("GuardarRecurrente", Datos("Nómina", "Mensual")));
        var html = await Enviar("GuardarRecurrente", Datos("Conciliación", "Semanal"));
        Assert.Contains("Recurrente agregado. Se creó 1 pendiente.", html);
        Assert.Contains("<div class=\"fw-semibold\">Nómina</div>", html);
        Assert.Contains("<div class=\"fw-semibold\">Conciliación</div>", html);
        Assert.Contains("Escribe el título.", await Enviar("GuardarRecurrente", Datos("", "Mensual")));
        // An anticipation of 90 days lies outside the allowed 0 to 60 range and is refused.
        Assert.Contains("La anticipación debe ser de 0 a 60 días.", await Enviar("GuardarRecurrente", Datos("Cierre", "Mensual", 90)));
        Assert.Contains("Recurrente desactivado.", await Enviar("ActivarRecurrente", new() { ["recurrenteId"] = IdDe("Nómina").ToString(), ["activo"] = "false" }));
        Assert.Contains("Recurrente borrado.", await Enviar("BorrarRecurrente", new() { ["recurrenteId"] = IdDe("Conciliación").ToString() }));

        // Only Nómina remains, and it is inactive: Conciliación was deleted and the two refused
        // submissions were never stored.
        Assert.Equal([("Nómina", false)], host.Con(db => db.RecurrentesDespacho.Where(r => r.EmpresaId == empresa.Id)
            .Select(r => new ValueTuple<string, bool>(r.Titulo, r.Activo)).ToList()));
    }
}
