using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Un filtro nombrado y pasivo de retenciones: datos, no acciones. Lo arma la pagina; el
/// paquete sabe filtrar la consulta del contexto y nada de pantallas.
/// </summary>
public sealed record FiltroRetenciones(
    IReadOnlyCollection<int> EmpresaIds,
    DateTime? Desde,
    DateTime? Hasta,
    SeleccionLista Tipos,
    SeleccionLista Complementos,
    SeleccionLista EstadosAdd);

/// <summary>
/// Filtrado de retenciones que comparten la página de consulta y el reporte de conciliación:
/// la misma definición del estado ADD y del filtro de complemento en ambos lados.
/// </summary>
public static class ConsultaRetenciones
{
    public const string Separador = ", ";

    /// <summary>Filtra por empresa, rango de <c>FechaExpedicion</c> (desde inclusivo, hasta
    /// incluyendo el día completo), tipo, complemento y estado ADD; los filtros de catálogo en
    /// memoria (tipo, complementos, estado ADD).</summary>
    public static async Task<List<RetencionDescargada>> FiltrarAsync(
        IQueryable<RetencionDescargada> consulta, FiltroRetenciones f, CancellationToken ct)
    {
        // An empty list means every company, not none.
        if (f.EmpresaIds.Count > 0)
            consulta = consulta.Where(r => f.EmpresaIds.Contains(r.EmpresaId));

        if (f.Desde is { } desde)
            consulta = consulta.Where(r => r.FechaExpedicion >= desde);

        // Tope exclusivo al día siguiente: cerrado para toda hora del día «hasta».
        if (f.Hasta is { } hasta)
            consulta = consulta.Where(r => r.FechaExpedicion < hasta.Date.AddDays(1));

        // Only company and date run in the database. Every row in that range is loaded before the
        // catalog filters narrow it.
        var filas = await consulta
            .AsNoTracking()
            .ToListAsync(ct);

        // The catalog filters use Coincide and ClaveEstadoAdd on loaded rows.
        return filas
            .Where(r => f.Tipos.Coincide(r.Tipo.ToString())
                     && CoincideComplemento(r.Complementos, f.Complementos)
                     && f.EstadosAdd.Coincide(ClaveEstadoAdd(r.EstadoCarga)))
            .ToList();
    }

    // Coincide si alguno de sus complementos está seleccionado; “sin complemento”, si vacía.
    private static bool CoincideComplemento(string complementos, SeleccionLista sel)
    {
        if (sel.EsTodas) return true;
        // For example, "A, B" gives ["A","B"]. An empty or blank value gives no parts and is
        // treated as having no complement.
        var partes = complementos.Split(Separador, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A row with no complement matches only when the selection accepts null.
        return partes.Length == 0
            ? sel.Coincide(null)
            : partes.Any(v => sel.Coincide(v));
    }

    /// <summary>Clave estable del catálogo de estado ADD, como los cubos de métricas (no el
    /// ToString() del enum, que cambiaría el dato guardado).</summary>
    public static string ClaveEstadoAdd(EstadoCfdi estado) => estado switch
    {
        EstadoCfdi.Descargado => "DESCARGADO",
        EstadoCfdi.CargadoDalriren => "CARGADO",
        EstadoCfdi.ErrorCargaDalriren => "ERROR",
        _ => "OTRO",
    };

    /// <summary>Valores distintos de complemento presentes (poblar un desplegable), en memoria.</summary>
    public static IReadOnlyList<string> ComplementosDistintos(IEnumerable<RetencionDescargada> filas)
        => filas.SelectMany(r => r.Complementos.Split(Separador, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
}
