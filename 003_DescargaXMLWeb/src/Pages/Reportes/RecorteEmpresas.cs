using DescargaXML.Core.Acceso;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DescargaXML.Web.Pages.Reportes;

// Qué empresas usar antes de un handler de reporte. Con empresas elegidas, con
// consulta (filtrado) o fuera de la apertura (un GET sin handler con nombre), se
// recortan a las que el usuario puede ver; al abrir sin elección se dejan tal cual.
public static class RecorteEmpresas
{
    /// <summary>
    /// Applied before every report handler.
    /// </summary>
    public static async Task<List<int>> AplicarAsync(
        PageHandlerExecutingContext context, List<int> empresaIds, bool filtrado,
        AccesoEmpresas acceso, CancellationToken ct)
    {
        // Opening means a GET with no named handler; when HandlerMethod is null this is false and
        // the ids are restricted.
        var esApertura = string.Equals(context.HandlerMethod?.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(context.HandlerMethod?.Name);
        if (empresaIds.Count > 0 || filtrado || !esApertura)
            return await acceso.RestringirAsync(empresaIds, ct);
        // Returned unchanged, possibly empty.
        return empresaIds;
    }
}
