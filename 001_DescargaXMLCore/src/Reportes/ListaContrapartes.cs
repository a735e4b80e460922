using DescargaXML.Core.Datos;

using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Contrapartes del periodo, deduplicadas por RFC. En un mismo
/// RFC puede haber variantes del nombre contra facturación (con sociedad y
/// sin ella), así que al fusionar se conserva la variante recurrente y se
/// marca la fila para que el usuario revise si dos empresas distintas se
/// están dando el mismo RFC.
/// </summary>
public sealed class ListaContrapartes
{
    private readonly AppDbContext _db;

    public ListaContrapartes(AppDbContext db) => _db = db;

    /// <summary>
    /// Rows merge by trimmed, upper-cased RFC, so the same RFC with different case or spacing
    /// becomes one entry. Blank RFCs are dropped.
    /// </summary>
    public async Task<IReadOnlyList<Contraparte>> ObtenerAsync(
        IReadOnlyList<int> empresaIds,
        DateTime? desde, DateTime? hasta,
        DateTime hoy, CancellationToken ct)
    {
        // Rango por defecto: los últimos 12 meses.
        if (desde is null && hasta is null)
        {
            // The default applies only when both bounds are missing. With just one bound, the
            // other side stays open.
            var hoyDate = hoy.Date;
            desde = hoyDate.AddMonths(-12);
            hasta = hoyDate;
        }

        IQueryable<DescargaXML.Core.Dominio.CfdiDescargado> cfdis = FiltroEmpresas.PorEmpresas(
            _db.Cfdis.AsNoTracking(), empresaIds);

        if (desde is { } d) cfdis = cfdis.FlujoDesde(d.Date);
        // The upper bound is midnight after hasta, so that whole day counts whatever its time.
        if (hasta is { } h) cfdis = cfdis.FlujoAntesDe(h.Date.AddDays(1));

        // Facturación: la emisora es la empresa y la contraparte es el receptor.
        var emitidas = await cfdis
            .Where(c => c.RfcEmisor == c.Empresa.Rfc && c.RfcReceptor != c.Empresa.Rfc)
            .GroupBy(c => new { Rfc = c.RfcReceptor, Nombre = c.NombreReceptor })
            .Select(g => new { Rfc = g.Key.Rfc, Nombre = g.Key.Nombre, N = g.Count() })
            .ToListAsync(ct);

        // Recibidas: la contraparte es el emisor.
        var recibidas = await cfdis
            .Where(c => c.RfcReceptor == c.Empresa.Rfc && c.RfcEmisor != c.Empresa.Rfc)
            .GroupBy(c => new { Rfc = c.RfcEmisor, Nombre = c.NombreEmisor })
            .Select(g => new { Rfc = g.Key.Rfc, Nombre = g.Key.Nombre, N = g.Count() })
            .ToListAsync(ct);

        // Por RFC queda su variante de nombre más recurrente (la de mayor
        // volumen), junto con el aviso de que hay otras variantes.
        return emitidas
            .Concat(recibidas)
            .Where(x => !string.IsNullOrWhiteSpace(x.Rfc))
            .GroupBy(x => x.Rfc.Trim().ToUpperInvariant())
            .Select(g =>
            {
                // Spellings that differ only in case are separate variants. Equal counts go to the
                // alphabetically first. The flag ignores the empty name, so one name plus blanks
                // is not a conflict.
                var por_nombre = g
                    .GroupBy(x => (x.Nombre ?? "").Trim())
                    .Select(n => new { Nombre = n.Key, N = n.Sum(x => x.N) })
                    .OrderBy(n => n.Nombre.Length == 0) // un nombre gana al vacío
                    .ThenByDescending(n => n.N)
                    .ThenBy(n => n.Nombre, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // This is never empty, because each RFC group holds at least one row.
                return new Contraparte(
                    g.Key,
                    por_nombre[0].Nombre,
                    por_nombre.Count(n => n.Nombre.Length > 0) > 1);
            })
            .OrderBy(c => c.Nombre.Length == 0)
            .ThenBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Rfc, StringComparer.Ordinal)
            .ToList();
    }
}
