/*
 * Handles the form and background posts that save per-user preferences: default company, menu
 * position and collapse, hidden filters, seen notices, and table view, column and reset choices.
 * Each handler saves only when the principal yields a numeric user id. Table handlers first check
 * the page and view against CatalogosTabla and answer BadRequest on unknown values. Redirecting
 * handlers go back to volverA only when EsUrlLocal accepts it, and otherwise go to the root.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using DescargaXML.Dalriren;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;


namespace DescargaXML.Web.Pages;

public class PreferenciasModel : PageModel
{
    private readonly DescargaXML.Core.Servicios.ServicioEmpresaPredeterminada _servicio;
    private readonly DescargaXML.Core.Servicios.ServicioUsuarios _usuarios;
    public PreferenciasModel(DescargaXML.Core.Servicios.ServicioEmpresaPredeterminada servicio, DescargaXML.Core.Servicios.ServicioUsuarios usuarios)
    {
        _servicio = servicio;
        _usuarios = usuarios;
    }

    /// <summary>
    /// Preferences have no page of their own, so a direct GET goes back to the root.
    /// </summary>
    public IActionResult OnGet() => Redirect("/");

    public async Task<IActionResult> OnPostEmpresaPredeterminadaAsync(
        int? empresaId, string? volverA, CancellationToken ct)
    {
        // Without a user id nothing is saved, but the redirect still happens, so the response
        // looks the same either way.
        if (UsuarioActual.Id(User) is int usuarioId)
            await _servicio.GuardarAsync(usuarioId, empresaId, ct);
        return Redirect(EsUrlLocal(volverA) ? volverA! : "/");
    }

    public async Task<IActionResult> OnPostPosicionMenuAsync(
        PosicionMenu posicion, string? volverA, CancellationToken ct)
    {
        // Model binding can put any integer into an enum, so values outside PosicionMenu are
        // rejected before they are stored.
        if (!Enum.IsDefined(posicion))
            return BadRequest();
        if (UsuarioActual.Id(User) is int usuarioId)
            await _usuarios.GuardarPosicionMenuAsync(usuarioId, posicion, ct);
        return Redirect(EsUrlLocal(volverA) ? volverA! : "/");
    }

    public async Task<IActionResult> OnPostMenuEncogidoAsync(
        bool encogido, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is int usuarioId)
            await _usuarios.GuardarMenuEncogidoAsync(usuarioId, encogido, ct);
        // Returns 204 with no body instead of a redirect, so the caller stays where it is.
        return new NoContentResult();
    }

    public async Task<IActionResult> OnPostFiltrosOcultosAsync(
        bool ocultos, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is int usuarioId)
            await _usuarios.GuardarFiltrosOcultosAsync(usuarioId, ocultos, ct);
        return new NoContentResult();
    }

    public async Task<IActionResult> OnPostAvisosVistosAsync(
        [FromServices] ServicioCampana campana, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is int usuarioId)
            await campana.MarcarVistosAsync(usuarioId, ct);
        return new NoContentResult();
    }

    public async Task<IActionResult> OnPostVistaTablaAsync(
        string pagina, string vista, string? volverA,
        [FromServices] PreferenciasTablaServicio servicio, CancellationToken ct)
    {
        // The stored page key is catalogo.Pagina rather than the raw posted string, so only pages
        // known to the catalog are persisted.
        CatalogoTabla? catalogo = CatalogosTabla.De(pagina);
        if (catalogo is null || !catalogo.ExisteVista(vista))
            return BadRequest();

        if (UsuarioActual.Id(User) is int usuarioId)
            await servicio.GuardarVistaAsync(usuarioId, catalogo.Pagina, vista, ct);

        return Redirect(EsUrlLocal(volverA) ? volverA! : "/");
    }

    public async Task<IActionResult> OnPostColumnasTablaAsync(
        string pagina, string vista, List<string>? columnas, List<string>? disponibles,
        string? volverA,
        [FromServices] PreferenciasTablaServicio servicio, CancellationToken ct)
    {
        CatalogoTabla? catalogo = CatalogosTabla.De(pagina);
        if (catalogo is null || !catalogo.ExisteVista(vista))
            return BadRequest();

        if (UsuarioActual.Id(User) is int usuarioId)
        {
            (IReadOnlyList<string> incluidas, IReadOnlyList<string> ocultas) =
                catalogo.Ajustes(vista, columnas, disponibles);

            await servicio.GuardarColumnasAsync(usuarioId, catalogo.Pagina, vista,
                incluidas, ocultas, ct);
        }

        return Redirect(EsUrlLocal(volverA) ? volverA! : "/");
    }

    public async Task<IActionResult> OnPostRestablecerTablaAsync(
        string pagina, string? volverA,
        [FromServices] PreferenciasTablaServicio servicio, CancellationToken ct)
    {
        CatalogoTabla? catalogo = CatalogosTabla.De(pagina);
        // A reset covers the whole page, so only the page is checked and no view is needed.
        if (catalogo is null)
            return BadRequest();

        if (UsuarioActual.Id(User) is int usuarioId)
            await servicio.RestablecerAsync(usuarioId, catalogo.Pagina, ct);

        return Redirect(EsUrlLocal(volverA) ? volverA! : "/");
    }

    public static bool EsUrlLocal(string? url)
        => !string.IsNullOrEmpty(url)
        && url[0] == '/'
        && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))
        && !url.Any(char.IsControl);
}
