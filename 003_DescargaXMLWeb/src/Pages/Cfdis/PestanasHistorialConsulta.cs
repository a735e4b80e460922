/*
 * Builds a query string of the filter for the history tabs: company ids, an optional date range
 * and an optional document search, joined with "&".
 */
using System.Globalization;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Cfdis;

public static class PestanasHistorialConsulta
{
    public const string ClaveViewData = "PestanasConsulta";
    public static string Armar(IEnumerable<int> empresas, DateTime? desde, DateTime? hasta,
        string? documento = null)
    {
        var p = new List<string> { "Filtrado=true" };
        // Duplicate ids are dropped and each id gets its own pair, so [3, 3, 5] yields
        // EmpresaIds=3&EmpresaIds=5.
        p.AddRange(empresas.Distinct().Select(id => $"EmpresaIds={id}"));
        if (desde.HasValue)
            p.Add("Desde=" + desde.Value
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (hasta.HasValue)
            p.Add("Hasta=" + hasta.Value
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The document is added only when Interpretar recognizes a search type, trimmed and
        // URL-escaped.
        if (BusquedaDocumento.Interpretar(documento).Tipo
            != TipoBusquedaDocumento.Ninguna)
            p.Add("Documento=" + Uri.EscapeDataString(documento!.Trim()));
        return string.Join("&", p);
    }
}
