/*
 * Moves the XML files of CFDI and retention rows into a storage layout whose paths start with
 * "documentos/". Each pass first clears stale failures, then walks the pending rows of each table
 * with a batch size of 200. New paths are built from the company RFC, the issuer RFC, a date and
 * the UUID. Run counters and caches live in a private Corrida object. Failures are kept as one row
 * per source table and id, and a single state row with Id 1 records the last run, the last failure
 * reason and when migration finished.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

public sealed partial class MigracionAlmacenJob
{
    /// <summary>
    /// Batch size passed to RecorrerAsync for both tables.
    /// </summary>
    public const int TandaXml = 200;

    public const int MaximoReintentos = 20;
    /// <summary>
    /// These names are stored as TablaOrigen in the failure table, so they must stay stable across
    /// runs.
    /// </summary>
    public const string TablaCfdis = "Cfdis";
    public const string TablaRetenciones = "Retenciones";

    /// <summary>
    /// A row whose path already starts with this prefix counts as migrated, so the pending queries
    /// drop it.
    /// </summary>
    private const string PrefijoNuevo = "documentos/";
    private const int LargoMaximoMotivo = 1000;

    public static readonly TimeSpan TiempoMaximoCorrida = TimeSpan.FromMinutes(5);

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivosEscritura _almacen;
    private readonly TimeProvider _reloj;
    private readonly IBackgroundJobClient _jobs;

    public MigracionAlmacenJob(AppDbContext db, IAlmacenArchivosEscritura almacen, TimeProvider reloj,
        IBackgroundJobClient jobs)
    {
        _db = db;
        _almacen = almacen;
        _reloj = reloj;
        _jobs = jobs;
    }

    /// <summary>
    /// Stale failures for both tables are cleared before either table is walked, and CFDIs are
    /// processed before retentions.
    /// </summary>
    private async Task UnaVueltaAsync(Corrida c, bool primera, CancellationToken ct)
    {
        await LimpiarFallasObsoletasAsync(TablaCfdis, CfdisPendientes(), ct);
        await LimpiarFallasObsoletasAsync(TablaRetenciones, RetencionesPendientes(), ct);
        await RecorrerAsync(TablaCfdis, CfdisPendientes(), TandaXml,
            id => MigrarCfdiAsync(c, id, ct), c, primera, ct);
        await RecorrerAsync(TablaRetenciones, RetencionesPendientes(), TandaXml,
            id => MigrarRetencionAsync(c, id, ct), c, primera, ct);
    }

    /// <summary>
    /// For CFDIs a null path means there is no file to move.
    /// </summary>
    private IQueryable<CfdiDescargado> CfdisPendientes() =>
        _db.Cfdis.Where(c => c.RutaArchivo != null && !c.RutaArchivo.StartsWith(PrefijoNuevo));

    /// <summary>
    /// Retentions mark "no file" with an empty string instead of null.
    /// </summary>
    private IQueryable<RetencionDescargada> RetencionesPendientes() =>
        _db.Retenciones.Where(r => r.RutaArchivo != "" && !r.RutaArchivo.StartsWith(PrefijoNuevo));

    private async Task<bool> HayXmlPendientesAsync(CancellationToken ct) =>
        await CfdisPendientes().AnyAsync(ct) || await RetencionesPendientes().AnyAsync(ct);

    // Pendientes que todavía no tienen una falla registrada.
    private async Task<bool> XmlSinIntentarAsync(CancellationToken ct) =>
        await CfdisPendientes().AnyAsync(
            c => !_db.FallasMigracionAlmacen.Any(f => f.TablaOrigen == TablaCfdis && f.IdOrigen == c.Id), ct)
        || await RetencionesPendientes().AnyAsync(
            r => !_db.FallasMigracionAlmacen.Any(f => f.TablaOrigen == TablaRetenciones && f.IdOrigen == r.Id), ct);

    /// <summary>
    /// The new path uses the owning company's RFC, the issuer RFC, the CFDI date and the UUID.
    /// </summary>
    private async Task MigrarCfdiAsync(Corrida c, int id, CancellationToken ct) =>
        await MigrarXmlAsync(c, TablaCfdis, CfdisPendientes(), id, x => x.RutaArchivo,
            async x => RutasAlmacen.Xml(await RfcDeAsync(c, x.EmpresaId, ct), x.RfcEmisor, x.Fecha, x.Uuid), ct);

    /// <summary>
    /// Same as the CFDI case, but it dates the path by FechaExpedicion and uses the retention path
    /// builder.
    /// </summary>
    private async Task MigrarRetencionAsync(Corrida c, int id, CancellationToken ct) =>
        await MigrarXmlAsync(c, TablaRetenciones, RetencionesPendientes(), id, x => x.RutaArchivo,
            async x => RutasAlmacen.Retencion(
                await RfcDeAsync(c, x.EmpresaId, ct), x.RfcEmisor, x.FechaExpedicion, x.Uuid), ct);

    /// <summary>
    /// Company RFCs are cached per run, so each company is queried at most once; FirstAsync throws
    /// if the company id does not exist.
    /// </summary>
    private async Task<string> RfcDeAsync(Corrida c, int empresaId, CancellationToken ct)
    {
        if (c.Rfcs.TryGetValue(empresaId, out string rfc))
        {
            return rfc;
        }

        rfc = await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);
        c.Rfcs[empresaId] = rfc;
        return rfc;
    }

    /// <summary>
    /// Deletes every failure row for this table and id, and skips SaveChanges when there are none.
    /// </summary>
    private async Task QuitarFallaAsync(string tabla, int id, CancellationToken ct)
    {
        var fallas = await _db.FallasMigracionAlmacen
            .Where(f => f.TablaOrigen == tabla && f.IdOrigen == id)
            .ToListAsync(ct);
        if (fallas.Count == 0)
        {
            return;
        }

        _db.FallasMigracionAlmacen.RemoveRange(fallas);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The run keeps the full reason in memory but stores only the trimmed text, updating the
    /// existing row for this table and id or inserting one.
    /// </summary>
    private async Task RegistrarFallaAsync(Corrida c, string tabla, int id, string motivo, CancellationToken ct)
    {
        c.Fallidos++;
        c.UltimoMotivo = motivo;
        string texto = Recortar(motivo);
        var falla = await _db.FallasMigracionAlmacen
            .FirstOrDefaultAsync(f => f.TablaOrigen == tabla && f.IdOrigen == id, ct);

        if (falla == null)
        {
            _db.FallasMigracionAlmacen.Add(new FallaMigracionAlmacen
            {
                TablaOrigen = tabla,
                IdOrigen = id,
                Motivo = texto,
                IntentoUtc = Ahora(),
            });
        }
        else
        {
            falla.Motivo = texto;
            falla.IntentoUtc = Ahora();
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only IO and access errors are swallowed; any other exception still reaches the caller.
    /// </summary>
    private async Task BorrarSeguroAsync(string ruta, CancellationToken ct)
    {
        try
        {
            await _almacen.BorrarAsync(ruta, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Row Id 1 is created on first use; MigracionTerminadaUtc is set only the first time a
    /// finished run is saved, and later finished runs keep that time.
    /// </summary>
    private async Task GuardarEstadoAsync(Corrida c, bool terminada, CancellationToken ct)
    {
        var ahora = Ahora();
        var estado = await _db.EstadosMigracionAlmacen.FirstOrDefaultAsync(e => e.Id == 1, ct);
        if (estado == null)
        {
            estado = new EstadoMigracionAlmacen { Id = 1 };
            _db.EstadosMigracionAlmacen.Add(estado);
        }

        estado.UltimaCorridaMigracionUtc = ahora;
        estado.UltimoMotivoFalla = c.UltimoMotivo == null ? null : Recortar(c.UltimoMotivo);
        if (terminada)
        {
            estado.MigracionTerminadaUtc = estado.MigracionTerminadaUtc ?? ahora;
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every timestamp comes from the injected TimeProvider as a UTC DateTime.
    /// </summary>
    private DateTime Ahora() => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// A 1500-character reason is cut to its first 1000 characters, and shorter text is returned
    /// unchanged.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length > LargoMaximoMotivo ? texto[..LargoMaximoMotivo] : texto;

    /// <summary>
    /// Mutable state for one run: counters, the last failure reason, and caches keyed by company id
    /// (Rfcs) and by string (Cursores).
    /// </summary>
    private sealed class Corrida
    {
        public int Xml;
        public int Fallidos;
        public string UltimoMotivo;
        public int Intentos;
        public readonly Dictionary<int, string> Rfcs = new();
        public readonly Dictionary<string, int> Cursores = new();
    }
}
