using DescargaXML.Core.Acceso;
using DescargaXML.Core.Contabilizacion;
using DescargaXML.Core.Datos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Contabilizacion;

/// <summary>
/// Descarga por token de un archivo TXT de pólizas generado. Solo se entrega al usuario que lo generó,
/// y siempre que siga teniendo acceso a la empresa.
/// </summary>
[AllowAnonymous]
public class DescargarTxtModel : PageModel
{
    private readonly EnlacesTxtPolizas _enlaces;
    private readonly AppDbContext _db;

    public DescargarTxtModel(EnlacesTxtPolizas enlaces, AppDbContext db)
    {
        _enlaces = enlaces;
        _db = db;
    }

    /// <summary>Descarga el archivo guardado bajo el token.</summary>
    public async Task<IActionResult> OnGetAsync(string id, CancellationToken ct)
    {
        // Caching is disabled so the downloaded file is not kept by the browser or by intermediate
        // caches.
        Response.Headers.CacheControl = "no-store";
        EntradaTxtPolizas? entrada = _enlaces.Buscar(id);
        if (entrada is null) return NotFound();
        // A token that belongs to another user gets the same 404 as an unknown token, so the
        // response does not show that the token exists.
        if (UsuarioActual.Id(User) != entrada.UsuarioId) return NotFound();
        await new AccesoEmpresas(_db, entrada.UsuarioId).ExigirAsync(entrada.EmpresaId, ct);
        return File(entrada.Contenido, entrada.TipoContenido, entrada.NombreArchivo);
    }
}
