using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Reportes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// JSON de todas las contrapartes comprobadas (RFC y nombre) de las
/// empresas consultadas, para el selector del filtro de RFC. Va aparte
/// para que los listados con muchas contrapartes no se carguen junto con
/// la página.
/// </summary>
public class ContrapartesModel(ListaContrapartes lista, AppDbContext db) : PageModel
{
    public async Task<IActionResult> OnGetAsync(
        [FromQuery] List<int>? empresaIds, [FromQuery] DateTime? desde, [FromQuery] DateTime? hasta,
        CancellationToken ct)
    {
        // The requested company ids are replaced by what the user's access allows before the
        // query, so the list reflects only RestringirAsync's result, not the raw query string.
        empresaIds = await new AccesoEmpresas(db, UsuarioActual.Id(User)).RestringirAsync(empresaIds, ct);
        var contrapartes = await lista.ObtenerAsync(
            empresaIds, desde, hasta, DateTime.Today, ct);
        // Property names are lowercase because the filter picker reads these exact JSON keys.
        return new JsonResult(contrapartes.Select(c => new
        {
            rfc = c.Rfc,
            // Un <option> sólo muestra texto: los varios nombres se marcan
            // en el propio nombre
            nombre = c.VariosNombres ? c.Nombre + " (varios nombres)" : c.Nombre,
        }));
    }
}
