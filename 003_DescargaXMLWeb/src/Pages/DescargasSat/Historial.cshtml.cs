using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.DescargasSat;

/// <summary>
/// Historial de una solicitud de la bitácora de Descargas del SAT: los pasos del lote, el resumen por
/// CFDI y los que fallaron. El lote es de CFDI o, con <c>servicio=retenciones</c>, de retenciones.
/// </summary>
public class HistorialModel(AppDbContext db, TimeProvider reloj) : PageModel
{
    private AccesoEmpresas? _acceso;
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(db, UsuarioActual.Id(User));

    [BindProperty(SupportsGet = true)] public int Id { get; set; }

    /// <summary>"cfdi" o "retenciones".</summary>
    [BindProperty(SupportsGet = true)] public string? Servicio { get; set; }

    public string Encabezado { get; private set; } = "";

    public ResultadoHistorial Resultado { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var retenciones = Servicio == "retenciones";
        Servicio = retenciones ? "retenciones" : "cfdi";

        var lote = retenciones
            ? await db.LotesRetenciones.AsNoTracking().Where(l => l.Id == Id)
                .Select(l => new { l.EmpresaId, l.Empresa, l.Tipo, l.FechaInicio, l.FechaFin, l.CreadoUtc })
                .FirstOrDefaultAsync(ct)
            : await db.Lotes.AsNoTracking().Where(l => l.Id == Id)
                .Select(l => new { l.EmpresaId, l.Empresa, l.Tipo, l.FechaInicio, l.FechaFin, l.CreadoUtc })
                .FirstOrDefaultAsync(ct);
        // Un lote que no existe es 404 antes de revisar el acceso; uno de otra empresa, 404 por el acceso.
        if (lote is null) return NotFound();
        await Acceso.ExigirAsync(lote.EmpresaId, ct);

        Encabezado = $"{EtiquetaEmpresa.Nombre(lote.Empresa)} · {(retenciones ? "Retenciones" : "CFDI")} {lote.Tipo} · " +
                     $"{lote.FechaInicio:yyyy-MM-dd} a {lote.FechaFin:yyyy-MM-dd}";
        Resultado = await new HistorialLote(db, reloj).ObtenerAsync(
            lote.EmpresaId, retenciones ? null : Id, retenciones ? Id : null, lote.CreadoUtc, ct);
        return Page();
    }
}
