/*
 * Handles the related-documents report page by working out which company to use and then building
 * one document's chain of related documents. It loads the companies the current user can see,
 * sorted by RFC. A company id in the request is checked against that access. With no id, it falls
 * back to the user's default company, or else to the first company in the list. A CfdiId in the
 * request builds that document's chain directly. Otherwise the Buscar text is searched and the
 * matches are listed, and a single definite match has its chain built straight away.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Relacionados;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

public class DocumentosRelacionadosModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ReporteDocumentosRelacionados _reporte;

    public DocumentosRelacionadosModel(AppDbContext db, ReporteDocumentosRelacionados reporte)
    {
        _db = db;
        _reporte = reporte;
    }

    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    [BindProperty(SupportsGet = true)] public string? Buscar { get; set; }
    [BindProperty(SupportsGet = true)] public int? CfdiId { get; set; }

    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public IReadOnlyList<DatosCfdiCadena> Coincidencias { get; private set; } = Array.Empty<DatosCfdiCadena>();
    public ResultadoCadena? Resultado { get; private set; }
    public bool SinResultados { get; private set; }
    public bool HayMasCoincidencias { get; private set; }

    public ListaVaciaModel? ListaVacia => SinResultados
        ? new ListaVaciaModel(
            "Sin documentos relacionados",
            "No hay documentos relacionados con ese UUID o folio en esta empresa. Consúltalo en el Historial.",
            "Ir al Historial",
            "/Cfdis")
        : null;

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var userId = UsuarioActual.Id(User);
        // One access object, scoped to the current user, serves both the company list and the
        // permission check below.
        var acceso = new AccesoEmpresas(_db, userId);

        var lista = await acceso.EmpresasVisiblesAsync(ct);
        Empresas = lista.OrderBy(e => e.Rfc).ToList();

        if (EmpresaId is int eid)
            await acceso.ExigirAsync(eid, ct);
        else
        {
            var predeterminada = await new ServicioEmpresaPredeterminada(_db).ObtenerAsync(userId, ct);
            EmpresaId = predeterminada?.Id ?? Empresas.FirstOrDefault()?.Id;
        }
        // When no company could be resolved, because the user has no default and sees no
        // companies, the page renders with empty lists.
        if (EmpresaId is not int empresaId) return Page();

        // A CfdiId takes precedence, so any Buscar text is ignored when both are present.
        if (CfdiId is int cfdi)
        {
            var datos = await _reporte.ObtenerAsync(empresaId, cfdi, ct);
            if (datos is null) return NotFound();
            Resultado = await _reporte.CadenaAsync(empresaId, datos, ct);
            return Page();
        }

        if (!string.IsNullOrWhiteSpace(Buscar))
        {
            var busqueda = await _reporte.BuscarAsync(empresaId, Buscar, ct);
            Coincidencias = busqueda.Coincidencias;
            HayMasCoincidencias = busqueda.HayMas;
            // The chain is built only for exactly one match with nothing further pending. For
            // example, one match with HayMas true still shows the list.
            if (Coincidencias.Count == 1 && !HayMasCoincidencias)
                Resultado = await _reporte.CadenaAsync(empresaId, Coincidencias[0], ct);

            // ListaVacia depends on this flag, and the flag is set only in the search branch, so
            // the empty card never appears without a search.
            SinResultados = Coincidencias.Count == 0;
        }

        return Page();
    }
}
