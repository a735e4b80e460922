/*
 * Builds a read-only snapshot of the file store for a dashboard by running a series of no-tracking
 * queries against one EF Core context and packing the results into one ResumenAlmacenDatos record.
 * ObtenerAsync is the public entry point, and it awaits each private helper one after another
 * because they all share the same context. The helpers count files by type, split XML paths by the
 * "documentos/" prefix, and group migration and emptying failures by reason, and by company and
 * month. Per-company month lists are cut at MaximoMesesPorEmpresa, and the hidden months are
 * reported as a count. Status and job settings are read from the row whose Id is 1.
 */
using System.Globalization;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Resume el almacén de archivos para el panel: archivos por tipo, XML ya movidos a "documentos/" y
/// pendientes, y las fallas de migración, de vaciado y de retiro de columnas.
/// </summary>
public sealed class ResumenAlmacen
{
    /// <summary>
    /// Path prefix that tells moved XML from old XML. XmlNuevosAsync and XmlViejosAsync test it in
    /// opposite ways, so changing it moves rows from one total to the other.
    /// </summary>
    private const string PrefijoNuevo = "documentos/";
    /// <summary>
    /// Id of the single row read from EstadosMigracionAlmacen and ConfiguracionesJob. If no row has
    /// this Id, the status fields come back null (FaltantesRevision becomes 0) and
    /// mesesConservarPdf takes its type's default.
    /// </summary>
    private const int IdUnico = 1;

    /// <summary>Meses que muestra la tabla por empresa; los demás se suman en "+N más".</summary>
    public const int MaximoMesesPorEmpresa = 24;

    private readonly DescargaXML.Core.Datos.AppDbContext _db;

    public ResumenAlmacen(DescargaXML.Core.Datos.AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Clave de mes "AAAA-MM" para agrupar la tabla por empresa.</summary>
    internal static string ClaveMes(DateTime fecha) => fecha.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>Faltantes del almacén por empresa, con la fecha en que se revisaron.</summary>
    private async Task<IReadOnlyList<FaltantePdfEmpresa>> FaltantesPorEmpresaAsync(CancellationToken ct) =>
        await _db.FaltantesAlmacenEmpresa.AsNoTracking()
            .Join(_db.Empresas.AsNoTracking(), f => f.EmpresaId, e => e.Id, (f, e) => new { f, e })
            .OrderBy(x => x.e.Id)
            .Select(x => new FaltantePdfEmpresa(
                x.e.Id, x.e.Rfc, x.e.RazonSocial,
                x.f.Faltantes, x.f.RevisadoUtc))
            .ToListAsync(ct);

    /// <summary>
    /// Cuenta las columnas XML base que todavía existen en la tabla y, de esas, cuántas filas
    /// conservan un valor.
    /// </summary>
    private async Task<(int Columnas, int Filas)> RetiroPendienteAsync(CancellationToken ct)
    {
        // The row count adds one count per existing column, so a row with values in two columns
        // adds two.
        int columnas = 0, renglones = 0;
        foreach (var col in SqlRetiroColumnas.Columnas)
        {
            // Columns that no longer exist are skipped rather than queried, so when every column
            // is gone the result is (0, 0).
            if (!await ColumnasRetiro.ExisteAsync(_db, col, ct))
            {
                continue;
            }

            columnas++;
            renglones += await ColumnasRetiro.ContarConValorAsync(_db, col, ct);
        }

        return (columnas, renglones);
    }

    /// <summary>
    /// Fallas de vaciado agrupadas por motivo. Las del vaciado del XML viejo ("XmlViejo") no
    /// aplican a las columnas.
    /// </summary>
    private async Task<IReadOnlyList<MotivoFallaVaciado>> FallasRetiroAsync(CancellationToken ct)
    {
        // Grouping and counting run in the database, and the ordering runs in memory with an
        // ordinal comparer, so the order of reasons does not depend on database collation.
        var grupos = await _db.FallasVaciadoAlmacen.AsNoTracking()
            .Where(f => f.TablaOrigen != "XmlViejo")
            .GroupBy(f => f.Motivo)
            .Select(g => new { Motivo = g.Key, Cantidad = g.Count() })
            .ToListAsync(ct);

        return grupos
            .OrderBy(g => g.Motivo, StringComparer.Ordinal)
            .Select(g => new MotivoFallaVaciado(g.Motivo, g.Cantidad))
            .ToList();
    }

    /// <summary>
    /// Fallas del vaciado del XML viejo, por empresa y carpeta (mes) y, dentro de cada una, por
    /// motivo. El total cuenta todas las fallas, también las que no tienen empresa o carpeta.
    /// </summary>
    private async Task<(IReadOnlyList<EmpresaXmlConservado> Empresas, int Total)> XmlViejosConservadosAsync(
        CancellationToken ct)
    {
        var fallas = await _db.FallasVaciadoAlmacen.AsNoTracking()
            .Where(f => f.TablaOrigen == "XmlViejo")
            .Select(f => new { f.EmpresaId, f.Carpeta, f.Motivo })
            .ToListAsync(ct);

        // Only failures with both a company and a folder go into the tables. The rest still count
        // in the returned total, because that total uses fallas.Count.
        var ubicados = fallas.Where(f => f.EmpresaId != null && f.Carpeta != null).ToList();

        // Returning early here skips the company lookup when no failure can be placed.
        if (ubicados.Count == 0)
        {
            return (Array.Empty<EmpresaXmlConservado>(), fallas.Count);
        }

        // Only the companies that are referenced get loaded, ordered by Id. A failure whose
        // EmpresaId matches no company row drops out of the tables but stays in the total.
        var ids = ubicados.Select(f => f.EmpresaId!.Value).Distinct().ToList();
        var empresas = await _db.Empresas.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .OrderBy(e => e.Id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);

        var resultado = empresas
            .Select(e =>
            {
                // Folders are sorted ordinally, and each folder gets a count plus its own reasons,
                // sorted ordinally too. For example, a company with 30 folders shows the first 24
                // and reports 6 more.
                var meses = ubicados
                    .Where(f => f.EmpresaId == e.Id)
                    .GroupBy(f => f.Carpeta, StringComparer.Ordinal)
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => new MesXmlConservado(
                        g.Key,
                        g.Count(),
                        g.GroupBy(f => f.Motivo, StringComparer.Ordinal)
                            .OrderBy(m => m.Key, StringComparer.Ordinal)
                            .Select(m => new MotivoFallaVaciado(m.Key, m.Count()))
                            .ToList()))
                    .ToList();

                // Math.Max keeps the overflow at 0 when a company has 24 or fewer months.
                return new EmpresaXmlConservado(e.Rfc, e.RazonSocial, meses.Take(MaximoMesesPorEmpresa).ToList(),
                    Math.Max(0, meses.Count - MaximoMesesPorEmpresa));
            })
            .ToList();

        return (resultado, fallas.Count);
    }

    /// <summary>
    /// Fallas de migración de XML (CFDI y retenciones) por empresa y mes, contando por separado
    /// los CFDIs y las retenciones.
    /// </summary>
    private async Task<IReadOnlyList<EmpresaXmlPorRecuperar>> XmlPorRecuperarAsync(CancellationToken ct)
    {
        // Each failure is joined to its source row to get the company and date. A failure whose
        // CFDI row no longer exists drops out here, although ObtenerAsync still counts it in
        // faltantesConMigraciones.
        var cfdis = await _db.FallasMigracionAlmacen.AsNoTracking()
            .Where(f => f.TablaOrigen == "Cfdis")
            .Join(_db.Cfdis.AsNoTracking(), f => f.IdOrigen, c => c.Id,
                (f, c) => new { c.EmpresaId, Fecha = c.Fecha })
            .ToListAsync(ct);

        var retenciones = await _db.FallasMigracionAlmacen.AsNoTracking()
            .Where(f => f.TablaOrigen == "Retenciones")
            .Join(_db.Retenciones.AsNoTracking(), f => f.IdOrigen, r => r.Id,
                (f, r) => new { r.EmpresaId, Fecha = r.FechaExpedicion })
            .ToListAsync(ct);

        if (cfdis.Count == 0 && retenciones.Count == 0)
        {
            return Array.Empty<EmpresaXmlPorRecuperar>();
        }

        // CFDIs and retenciones are merged into tuples keyed by "yyyy-MM". A CFDI and a retención
        // from the same month end up in one MesXmlPorRecuperar with counts 1 and 1.
        var registros = cfdis.Select(c => (c.EmpresaId, Mes: ClaveMes(c.Fecha), EsCfdi: true))
            .Concat(retenciones.Select(r => (r.EmpresaId, Mes: ClaveMes(r.Fecha), EsCfdi: false)))
            .ToList();

        var ids = registros.Select(r => r.EmpresaId).Distinct().ToList();

        var empresas = await _db.Empresas.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .OrderBy(e => e.Id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);

        return empresas.Select(e =>
        {
            // The keys are fixed-width "yyyy-MM" strings, so ordinal sorting gives chronological
            // order for four-digit years.
            var meses = registros.Where(r => r.EmpresaId == e.Id)
                .GroupBy(r => r.Mes, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new MesXmlPorRecuperar(g.Key, g.Count(x => x.EsCfdi), g.Count(x => !x.EsCfdi)))
                .ToList();

            return new EmpresaXmlPorRecuperar(e.Rfc, e.RazonSocial, meses.Take(MaximoMesesPorEmpresa).ToList(),
                Math.Max(0, meses.Count - MaximoMesesPorEmpresa));
        }).ToList();
    }

    /// <summary>Filas por tipo de archivo, ya completas (todos los tipos aunque no tengan registros).</summary>
    private async Task<IReadOnlyList<FilaTipoAlmacen>> FilasPorTipoAsync(CancellationToken ct)
    {
        // EnDisco and Bytes count only files with neither mark. Borrados counts files deleted by
        // term whatever their availability, so a file marked only as unavailable appears in
        // neither count.
        var grupos = await _db.ArchivosAlmacen.AsNoTracking()
            .GroupBy(a => a.Tipo)
            .Select(g => new
            {
                Tipo = g.Key,
                EnDisco = g.Count(a => a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null),
                Borrados = g.Count(a => a.BorradoPorPlazoUtc != null),
                Bytes = g.Where(a => a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
                    .Sum(a => a.TamanoBytes)
            })
            .ToListAsync(ct);

        // Every enum value gets a row, with zeros when the database has no files of that type, so
        // the panel always shows the full list of types.
        return Enum.GetValues<TipoArchivoAlmacen>()
            .Select(tipo =>
            {
                var g = grupos.FirstOrDefault(x => x.Tipo == tipo);
                return g is null
                    ? new FilaTipoAlmacen(tipo, 0, 0, 0)
                    : new FilaTipoAlmacen(tipo, g.EnDisco, g.Borrados, g.Bytes);
            })
            .ToList();
    }

    /// <summary>XML cuya ruta ya está bajo "documentos/".</summary>
    private async Task<int> XmlNuevosAsync(CancellationToken ct)
    {
        // Rows that have no path are left out here and in XmlViejosAsync. The two totals therefore
        // split exactly the rows that have a path.
        int fuentes = await _db.Cfdis.AsNoTracking()
            .CountAsync(c => c.RutaArchivo != null && c.RutaArchivo.StartsWith(PrefijoNuevo), ct);

        int retenciones = await _db.Retenciones.AsNoTracking()
            .CountAsync(r => r.RutaArchivo != "" && r.RutaArchivo.StartsWith(PrefijoNuevo), ct);

        return fuentes + retenciones;
    }

    /// <summary>XML viejo aún pendiente de entrar a "documentos/".</summary>
    private async Task<int> XmlViejosAsync(CancellationToken ct)
    {
        // This is the complement of XmlNuevosAsync: the same no-path filter with the prefix test
        // negated.
        int fuentes = await _db.Cfdis.AsNoTracking()
            .CountAsync(c => c.RutaArchivo != null && !c.RutaArchivo.StartsWith(PrefijoNuevo), ct);

        int retenciones = await _db.Retenciones.AsNoTracking()
            .CountAsync(r => r.RutaArchivo != "" && !r.RutaArchivo.StartsWith(PrefijoNuevo), ct);

        return fuentes + retenciones;
    }

    public async Task<ResumenAlmacenDatos> ObtenerAsync(CancellationToken ct)
    {
        // The helpers are awaited one at a time because EF Core does not allow overlapping
        // operations on a single context.
        IReadOnlyList<FilaTipoAlmacen> filas = await FilasPorTipoAsync(ct);
        int nuevos = await XmlNuevosAsync(ct);
        int viejos = await XmlViejosAsync(ct);

        // Only the needed columns are projected. The result is null when the status row does not
        // exist yet, which is why every field below uses ?.
        var estado = await _db.EstadosMigracionAlmacen.AsNoTracking().Where(e => e.Id == IdUnico)
            .Select(e => new
            {
                e.UltimaCorridaMigracionUtc,
                e.MigracionTerminadaUtc,
                e.UltimoMotivoFalla,
                e.UltimaRevisionUtc,
                e.FaltantesRevision,
                e.VaciadoTerminadoUtc,
                e.RetiroColumnasTerminadoUtc
            })
            .FirstOrDefaultAsync(ct);

        // This counts by table name with no join, so it includes failures whose source row is
        // gone, unlike XmlPorRecuperarAsync.
        int faltantesConMigraciones = await _db.FallasMigracionAlmacen.AsNoTracking()
            .CountAsync(f => f.TablaOrigen == "Cfdis"
                || f.TablaOrigen == "Retenciones", ct);

        var mesesConservarPdf = await _db.ConfiguracionesJob.AsNoTracking().Where(c => c.Id == IdUnico)
            .Select(c => c.MesesConservarPdf)
            .FirstOrDefaultAsync(ct);

        var (colsPendientes, filasPendientes) = await RetiroPendienteAsync(ct);
        var fallasRetiro = await FallasRetiroAsync(ct);
        var (viejosConservados, viejosConservadosTotal) = await XmlViejosConservadosAsync(ct);

        // Counts every file marked as unavailable, whether or not it was also deleted by term.
        int faltantesPorRecuperar = await _db.ArchivosAlmacen.AsNoTracking()
            .CountAsync(a => a.NoDisponibleUtc != null, ct);

        var xmlPorRecuperar = await XmlPorRecuperarAsync(ct);

        var porEmpresa = await FaltantesPorEmpresaAsync(ct);

        // The arguments are positional, so their order must match the ResumenAlmacenDatos
        // constructor exactly.
        return new ResumenAlmacenDatos(filas, nuevos, viejos, estado?.UltimoMotivoFalla,
            estado?.UltimaCorridaMigracionUtc, estado?.MigracionTerminadaUtc,
            estado?.FaltantesRevision ?? 0, estado?.UltimaRevisionUtc, mesesConservarPdf,
            faltantesConMigraciones, xmlPorRecuperar, colsPendientes, filasPendientes, fallasRetiro,
            viejosConservadosTotal, viejosConservados,
            estado?.VaciadoTerminadoUtc, estado?.RetiroColumnasTerminadoUtc,
            faltantesPorRecuperar, porEmpresa);
    }
}
