using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Cfdis;

public partial class IndexModel
{
    // Las empresas que abarca la consulta: las elegidas o, sin elección, todas las visibles
    private async Task<IReadOnlyList<Empresa>> EmpresasConsultadasAsync(CancellationToken ct)
    {
        if (EmpresaIds.Count == 0)
            return Empresas;

        var ids = EmpresaIds.Distinct().ToList();
        return await _db.Empresas.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .OrderBy(e => e.Rfc)
            .ToListAsync(ct);
    }

    // Los CFDI de la página, con su empresa, en el orden de los ids
    private async Task<IList<CfdiDescargado>> CargarPaginaAsync(int[] ids, CancellationToken ct)
    {
        if (ids.Length == 0)
            return new List<CfdiDescargado>();

        var filas = await _db.Cfdis.AsNoTracking()
            .Include(c => c.Empresa)
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);
        return ids.Where(filas.ContainsKey).Select(id => filas[id]).ToList();
    }

    // Si alguna de las columnas pide las partidas del IEPS por concepto
    private static bool NecesitaConceptos(IEnumerable<string> claves) =>
        claves.Any(k => ClavesConceptos.Contains(k));
}
