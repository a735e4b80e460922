using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Revision del almacen: primero limpia temporales. Despues cuenta los PDF faltantes por empresa y los XML
/// cuya ruta ya no esta en el almacen. Al final guarda el total y el listado por empresa.
/// </summary>
public sealed partial class RevisionAlmacenJob
{
    public static readonly TimeSpan AntiguedadTemporal = TimeSpan.FromDays(1);

    private const string Sufijo = ".tmp-";

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivosEscritura _almacen;
    private readonly TimeProvider _reloj;
    private readonly ServicioPendientesInstalacion? _pendientes;

    public RevisionAlmacenJob(AppDbContext db, IAlmacenArchivosEscritura almacen,
        TimeProvider reloj, ServicioPendientesInstalacion? pendientes = null)
    {
        _db = db; _almacen = almacen; _reloj = reloj; _pendientes = pendientes;
    }

    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        // Read once, so the state row and every per-company row carry the same instant. It is
        // taken before the cleanup runs.
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Temporary files are cleared before anything is counted.
        await LimpiarTemporalesAsync(ct);

        var faltantes = 0;
        var faltantesPdf = new FaltantesPdf(_db, _almacen, _reloj);
        // Only files neither deleted by term nor marked unavailable are considered. Distinct gives
        // each company exactly one PDF count.
        var empresas = await _db.ArchivosAlmacen.AsNoTracking()
            .Where(a => a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
            .Select(a => a.EmpresaId).Distinct().ToListAsync(ct);
        var porEmpresa = new List<(int Empresa, int Faltantes)>();
        foreach (var empresaId in empresas)
        {
            var k = await faltantesPdf.ContarFaltantesPdfAsync(empresaId, ct);
            faltantes += k;
            // Companies with zero missing files get no entry, so the rebuilt table lists only
            // companies with something missing.
            if (k > 0) porEmpresa.Add((empresaId, k));
        }

        //los XML no llevan PDF: siguen en la base y aqui cuentan los que perdieron su destino
        var xml = await _db.Cfdis.AsNoTracking().Where(c => c.RutaArchivo != null && c.RutaArchivo != "")
            .Select(c => c.RutaArchivo!).ToListAsync(ct);
        var ret = await _db.Retenciones.AsNoTracking().Where(r => r.RutaArchivo != "")
            .Select(r => r.RutaArchivo!).ToListAsync(ct);
        foreach (var r in xml.Concat(ret))
        {
            // One storage lookup per path, awaited in turn. These XML misses are added to the PDF
            // total that is returned.
            if (!await _almacen.ExisteAsync(r, ct)) faltantes++;
        }

        // The state lives in a single row with Id 1, which is created on the first run.
        var estado = await _db.EstadosMigracionAlmacen.FirstOrDefaultAsync(e => e.Id == 1, ct);
        if (estado == null) { estado = new EstadoMigracionAlmacen { Id = 1 }; _db.EstadosMigracionAlmacen.Add(estado); }
        estado.FaltantesRevision = faltantes;
        estado.UltimaRevisionUtc = ahora;
        //una revision nueva reabre el vaciado: aunque terminara antes, habra de borrar de nuevo
        estado.VaciadoTerminadoUtc = null;

        //rebuilt: las empresas que ya no tienen faltantes no deben arrastrar cifras viejas
        await _db.FaltantesAlmacenEmpresa.ExecuteDeleteAsync(ct);
        // The ExecuteDeleteAsync above goes to the database at once, apart from the
        // SaveChangesAsync that stores these rows.
        foreach (var (empresaId, k) in porEmpresa)
        _db.FaltantesAlmacenEmpresa.Add(new FaltanteAlmacenEmpresa
        {
            EmpresaId = empresaId, Faltantes = k, RevisadoUtc = ahora
        });
        await _db.SaveChangesAsync(ct);
        //la revision trae la cuenta de pendientes ya entrados en vigor, para avisar sin abrir la pantalla
        if (_pendientes != null) await _pendientes.EvaluarAsync(ct);
        return faltantes;
    }

    /// <summary>
    /// Fingerprint of the row for a path that was not deleted by term. Returns null when no such
    /// row exists.
    /// </summary>
    private async Task<string?> HuellaRenglonAsync(string ruta, CancellationToken ct)
    {
        return await _db.ArchivosAlmacen.AsNoTracking().Where(a => a.RutaRelativa == ruta && a.BorradoPorPlazoUtc == null)
           .Select(a=> a.HuellaSha256)
           .FirstOrDefaultAsync(ct);
    }

    private async Task<string?> HuellaTemporalAsync(string temporal, CancellationToken ct)
    {
        // A temporary file that cannot be read or opened yields null instead of stopping the pass.
        try { return ReglasPdfAlmacen.Huella(await _almacen.LeerAsync(temporal, ct)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private async Task BorrarSeguroAsync(string ruta, CancellationToken ct)
    {
        try { await _almacen.BorrarAsync(ruta, ct); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* se reintenta en la proxima pasada */ }
    }
}
