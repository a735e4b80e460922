using System.Data.Common;
using System.Runtime.CompilerServices;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Saca de las entidades los PDF adjuntos que quedan como byte[] al guardar y los coloca en una
/// ranura del <see cref="Dominio.ArchivoAlmacen"/>, que guarda la ruta en el almacen.
/// <para>
/// El almacen recibe primero el archivo en un temporal; el temporal se mueve a su ruta definitiva al
/// terminar el SaveChanges si no hay transaccion, o cuando se confirma la transaccion abierta.
/// </para>
/// <para>
/// Si el guardado falla o la transaccion se revierte, se borran los temporales y se deshacen las
/// asignaciones: la entidad vuelve a tener el PDF como byte[].
/// </para>
/// </summary>
public sealed class InterceptorPdfAlmacen : SaveChangesInterceptor, IDbTransactionInterceptor
{
    private readonly IAlmacenArchivosEscritura _almacen;
    private readonly TimeProvider _reloj;
    private readonly ILogger<InterceptorPdfAlmacen> _log;
    /// <summary>
    /// Keyed weakly by context, so each context gets its own state, and the state goes away with
    /// the context without explicit cleanup.
    /// </summary>
    private readonly ConditionalWeakTable<DbContext, Estado> _estados = new();

    public InterceptorPdfAlmacen(IAlmacenArchivosEscritura almacen, TimeProvider reloj,
        ILogger<InterceptorPdfAlmacen>? logger = null)
    {
        _almacen = almacen;
        _reloj = reloj;
        // Without a logger, warnings are dropped.
        _log = logger ?? NullLogger<InterceptorPdfAlmacen>.Instance;
    }

    // --- antes de guardar: entidad -> temporal -----------------------------

    /// <inheritdoc />
    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData datos, InterceptionResult<int> resultado,
        CancellationToken ct = default)
    {
        if (datos.Context is AppDbContext db)
            await ExternalizarAsync(db, ct);
        return resultado;
    }

    /// <inheritdoc />
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData datos, InterceptionResult<int> resultado)
    {
        // The synchronous path blocks on the same asynchronous work.
        if (datos.Context is AppDbContext db)
            ExternalizarAsync(db, CancellationToken.None).GetAwaiter().GetResult();
        return resultado;
    }

    // --- despues de guardar exitoso: confirma el lote ----------------------

    /// <inheritdoc />
    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData datos, int resultado, CancellationToken ct = default)
    {
        if (datos.Context is not null)
            await ConfirmarLoteAsync(datos.Context, ct);
        return resultado;
    }

    /// <inheritdoc />
    public override int SavedChanges(SaveChangesCompletedEventData datos, int resultado)
    {
        if (datos.Context is not null)
            ConfirmarLoteAsync(datos.Context, CancellationToken.None).GetAwaiter().GetResult();
        return resultado;
    }

    // --- si el guardado falla: borra los temporales y deshace -------------

    /// <inheritdoc />
    public override async Task SaveChangesFailedAsync(
        DbContextErrorEventData datos, CancellationToken ct = default)
    {
        // CancellationToken.None lets cleanup finish even when the caller's token is what made the
        // save fail.
        if (datos.Context is not null)
            await RevertirLoteAsync(_estados.GetOrCreateValue(datos.Context), CancellationToken.None);
    }

    /// <inheritdoc />
    public override void SaveChangesFailed(DbContextErrorEventData datos)
    {
        if (datos.Context is not null)
            RevertirLoteAsync(_estados.GetOrCreateValue(datos.Context), CancellationToken.None).GetAwaiter().GetResult();
    }

    // --- transaccion: confirma, revierte o falla ---------------------------

    Task IDbTransactionInterceptor.TransactionCommittedAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken)
        => MoverDeTransaccionAsync(eventData.Context, eventData.TransactionId, cancellationToken);

    void IDbTransactionInterceptor.TransactionCommitted(
        DbTransaction transaction, TransactionEndEventData eventData)
        => MoverDeTransaccionAsync(eventData.Context, eventData.TransactionId, CancellationToken.None)
            .GetAwaiter().GetResult();

    Task IDbTransactionInterceptor.TransactionRolledBackAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken)
        => BorrarDeTransaccionAsync(eventData.Context, eventData.TransactionId, cancellationToken);

    void IDbTransactionInterceptor.TransactionRolledBack(
        DbTransaction transaction, TransactionEndEventData eventData)
        => BorrarDeTransaccionAsync(eventData.Context, eventData.TransactionId, CancellationToken.None)
            .GetAwaiter().GetResult();

    Task IDbTransactionInterceptor.TransactionFailedAsync(
        DbTransaction transaction, TransactionErrorEventData eventData, CancellationToken cancellationToken)
        => BorrarDeTransaccionAsync(eventData.Context, eventData.TransactionId, cancellationToken);

    void IDbTransactionInterceptor.TransactionFailed(
        DbTransaction transaction, TransactionErrorEventData eventData)
        => BorrarDeTransaccionAsync(eventData.Context, eventData.TransactionId, CancellationToken.None)
            .GetAwaiter().GetResult();

    /// <summary>
    /// Saca de las entidades del contexto todos los PDF adjuntos y los da de alta en el almacen.
    /// Guarda primero en un archivo temporal; el movimiento al lugar definitivo se hace al confirmar.
    /// </summary>
    private async Task ExternalizarAsync(AppDbContext db, CancellationToken ct)
    {
        var estado = _estados.GetOrCreateValue(db);
        // A lot that was never confirmed or reverted would otherwise mix with this save's work.
        if (estado.Lote.Count > 0)
        {
            // Habia pendientes de un guardado anterior que no se confirmo ni se revirtio: se borran
            // sus temporales y se deshacen sus asignaciones.
            await RevertirLoteAsync(estado, ct);
        }
        // Makes entity states and navigations reflect in-memory changes before the entries are
        // read.
        db.ChangeTracker.DetectChanges();

        // Clears transactions that ended without notice before a new lot is built.
        await DescartarObsoletosAsync(db, estado, ct);

        try
        {
            await ExternalizarEntradasAsync(db, estado, ct);
        }
        catch
        {
            // Si se aborta a mitad quedarian ranuras con un temporal ya guardado y el PDF quitado de
            // la entidad; se revierten antes de relanzar.
            await RevertirLoteAsync(estado, CancellationToken.None);
            throw;
        }
    }

    private async Task ExternalizarEntradasAsync(AppDbContext db, Estado estado, CancellationToken ct)
    {
        // Read once per save. A non-null id defers every move in this lot until that transaction
        // commits.
        var transaccion = db.Database.CurrentTransaction?.TransactionId;
        var rfcs = new Dictionary<int, string>();
        async Task<string> rfcDeAsync(int empresaId)
        {
            if (rfcs.TryGetValue(empresaId, out var cacheado))
                return cacheado;
            // Tracked companies are tried before querying. FirstAsync throws if the company does
            // not exist, and the catch in ExternalizarAsync then reverts the lot.
            var rfc = db.Empresas.Local.FirstOrDefault(e => e.Id == empresaId)?.Rfc
                ?? await db.Empresas.AsNoTracking().Where(e => e.Id == empresaId)
                    .Select(e => e.Rfc).FirstAsync(ct);
            return rfcs[empresaId] = rfc;
        }
        // Rutas ya elegidas en este mismo SaveChanges, que todavia no estan en la base.
        var rutasUsadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Materialised because the loop adds ArchivoAlmacen entries to the tracker. Unchanged
        // entries are included so a PDF set on an entity the tracker sees as unchanged is still
        // picked up. Deleted and Detached entries are skipped.
        var nuevasYModificadas = db.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Unchanged or EntityState.Modified or EntityState.Added).ToList();

        foreach (var entrada in nuevasYModificadas)
        {
            foreach (var ranura in ReglasPdfAlmacen.Ranuras(entrada, rfcDeAsync))
            {
                var contenido = LeerPorGuardar(entrada, ranura.PropiedadPdf);

                // Sin contenido no hay nada que guardar para esta ranura.
                if (contenido is null or { Length: 0 })
                    continue;

                var navegacion = entrada.Reference(ranura.NavegacionArchivo);
                // An Added entity has no row yet, so its navigation is loaded only for entities
                // that already exist.
                if (navegacion.CurrentValue is null && entrada.State != EntityState.Added)
                    await navegacion.LoadAsync(ct);

                var existente = navegacion.CurrentValue as ArchivoAlmacen;
                bool nuevo = existente is null;
                ArchivoAlmacen archivo;

                if (existente is null)
                {
                    // A route is chosen only for a new archive. An existing archive keeps its
                    // route, and its file is replaced when the temporary is moved.
                    var destino = await ranura.Destino(ct);
                    var rfc = await rfcDeAsync(destino.EmpresaId);
                    var rutaElegida = await RutaLibreAsync(db,
                        RutasAlmacen.Pdf(rfc, destino.Carpeta, destino.Tipo, destino.NombreArchivo),
                        rutasUsadas, ct);
                    archivo = new ArchivoAlmacen
                    {
                        EmpresaId = destino.EmpresaId,
                        Tipo = destino.Tipo,
                        Carpeta = destino.Carpeta,
                        RutaRelativa = rutaElegida,
                    };
                    db.ArchivosAlmacen.Add(archivo);
                    navegacion.CurrentValue = archivo;
                }
                else
                {
                    archivo = existente;
                }

                // Snapshot taken before the archive's hash, size and timestamps are overwritten
                // below.
                var undo = new Deshacer(entrada, ranura.PropiedadPdf, ranura.NavegacionArchivo, contenido,
                    archivo, nuevo, archivo.HuellaSha256, archivo.TamanoBytes,
                    archivo.GuardadoUtc, archivo.BorradoPorPlazoUtc);

                // Reserves the route so a later slot in this same save cannot pick it.
                rutasUsadas.Add(archivo.RutaRelativa);
                archivo.HuellaSha256 = ReglasPdfAlmacen.Huella(contenido);
                archivo.TamanoBytes = contenido.Length;
                archivo.GuardadoUtc = _reloj.GetUtcNow().UtcDateTime;
                archivo.BorradoPorPlazoUtc = null;

                // A new Guid per attempt keeps temporaries apart. For example, "a/f.pdf" becomes
                // "a/f.pdf.tmp-" followed by 32 hex digits.
                var temporal = $"{archivo.RutaRelativa}.tmp-{Guid.NewGuid():N}";
                // Queued before the store write, so a write that throws still has its possibly
                // partial temporary deleted by the revert in the catch.
                estado.Lote.Add(new Pendiente(temporal, archivo.RutaRelativa, transaccion, undo));
                await _almacen.GuardarAsync(temporal, contenido, ct);

                // The byte[] is cleared only after the temporary is written. If the write throws,
                // the entity never lost its content.
                EscribirPorGuardar(entrada, ranura.PropiedadPdf, null);
            }
        }
    }

    /// <summary>
    /// La ruta dada si no la usa ya un archivo del contexto ni un archivo del almacen; si no, la
    /// siguiente con sufijo -2, -3... antes de la extension.
    /// </summary>
    private async Task<string> RutaLibreAsync(AppDbContext db, string ruta,
        HashSet<string> usadas, CancellationToken ct)
    {
        var candidata = ruta;
        // The first pass tests the route unchanged, and suffixes start at 2. The in-memory checks
        // ignore case, while the database comparison follows its collation.
        for (int n = 2; ; n++)
        {
            bool enUso = usadas.Contains(candidata)
                || db.ArchivosAlmacen.Local.Any(a => string.Equals(
                    a.RutaRelativa, candidata, StringComparison.OrdinalIgnoreCase))
                || await db.ArchivosAlmacen.AnyAsync(a => a.RutaRelativa == candidata, ct)
                || await _almacen.ExisteAsync(candidata, ct);
            if (!enUso)
                return candidata;
            // Always suffixed from the original route, so suffixes do not pile up on each other.
            candidata = RutasAlmacen.ConSufijo(ruta, n);
        }
    }

    /// <summary>
    /// Guardado sin transaccion: mueve el pendiente en el acto. Guardado con transaccion: el
    /// pendiente espera a su TransactionCommitted. En ambos casos el lote queda vacio.
    /// </summary>
    private async Task ConfirmarLoteAsync(DbContext db, CancellationToken ct)
    {
        var estado = _estados.GetOrCreateValue(db);
        await DescartarObsoletosAsync(db, estado, ct);
        // The lot is copied and then cleared, so it ends empty whether each item moves now or
        // waits for its transaction.
        var lote = estado.Lote.ToList();
        estado.Lote.Clear();
        foreach (var p in lote)
        {
            if (p.Transaccion is null)
                await MoverAsync(p, ct);
            else
                estado.Pendientes.Add(p);
        }
    }

    private async Task MoverDeTransaccionAsync(DbContext? db, Guid transaccion, CancellationToken ct)
    {
        if (db is null || !_estados.TryGetValue(db, out var estado))
            return;
        // Only this transaction's items are taken; items of other transactions stay pending.
        var listos = estado.Pendientes.Where(p => p.Transaccion == transaccion).ToList();
        estado.Pendientes.RemoveAll(p => p.Transaccion == transaccion);
        foreach (var p in listos)
            await MoverAsync(p, ct);
    }

    private async Task BorrarDeTransaccionAsync(DbContext? db, Guid transaccion, CancellationToken ct)
    {
        if (db is null || !_estados.TryGetValue(db, out var estado))
            return;
        // Rollback or failure: the temporaries are deleted and each entity gets its PDF back.
        var revertidos = estado.Pendientes.Where(p => p.Transaccion == transaccion).ToList();
        estado.Pendientes.RemoveAll(p => p.Transaccion == transaccion);
        foreach (var p in revertidos)
        {
            await BorrarTemporalAsync(p.Temporal, ct);
            if (p.Undo is { } u)
                Restaurar(u);
        }
    }

    /// <summary>
    /// Borra los temporales y deshace las asignaciones de los pendientes cuya transaccion ya no es la
    /// abierta ahora: el contexto no aviso de su confirmacion ni de su reversion.
    /// </summary>
    private async Task DescartarObsoletosAsync(DbContext db, Estado estado, CancellationToken ct)
    {
        var actual = db.Database.CurrentTransaction?.TransactionId;
        // A committed transaction would have taken its items already, so these were rolled back:
        // their temporaries are deleted and the entity assignments are restored, newest first.
        var viejos = estado.Pendientes.Where(p => p.Transaccion is { } t && t != actual).ToList();
        estado.Pendientes.RemoveAll(p => p.Transaccion is { } t && t != actual);
        foreach (var v in viejos.Reverse<Pendiente>())
        {
            await BorrarTemporalAsync(v.Temporal, ct);
            if (v.Undo is { } u)
                Restaurar(u);
        }
    }

    /// <summary>
    /// Vacia el lote: borra sus temporales y deshace sus asignaciones, en orden inverso.
    /// </summary>
    private async Task RevertirLoteAsync(Estado estado, CancellationToken ct)
    {
        var pendientes = estado.Lote.ToList();
        estado.Lote.Clear();
        // Undone newest first. If one existing archive was taken by two slots, the second snapshot
        // holds the first slot's values, so restoring in reverse leaves the original values last.
        foreach (var p in pendientes.Reverse<Pendiente>())
        {
            await BorrarTemporalAsync(p.Temporal, ct);
            if (p.Undo is { } u)
                Restaurar(u);
        }
    }

    // --- trabajo de entidad por reflexion y restauracion ------------------

    private static byte[]? LeerPorGuardar(EntityEntry entrada, string propiedad)
        => (byte[]?)entrada.Entity.GetType().GetProperty(propiedad)!.GetValue(entrada.Entity);

    private static void EscribirPorGuardar(EntityEntry entrada, string propiedad, byte[]? valor)
        => entrada.Entity.GetType().GetProperty(propiedad)!.SetValue(entrada.Entity, valor);

    private static void Restaurar(Deshacer u)
    {
        EscribirPorGuardar(u.Entrada, u.Propiedad, u.Contenido);
        if (u.Nuevo)
        {
            // A new archive is unlinked and detached so the next save does not insert it without a
            // file.
            u.Entrada.Reference(u.Navegacion).CurrentValue = null;
            u.Entrada.Context.Entry(u.Archivo).State = EntityState.Detached;
        }
        else
        {
            u.Archivo.HuellaSha256 = u.HuellaAnterior;
            u.Archivo.TamanoBytes = u.TamanoAnterior;
            u.Archivo.GuardadoUtc = u.GuardadoAnterior;
            u.Archivo.BorradoPorPlazoUtc = u.BorradoAnterior;
        }
    }

    private async Task MoverAsync(Pendiente p, CancellationToken ct)
    {
        try
        {
            await _almacen.MoverAsync(p.Temporal, p.Final, ct);
        }
        catch (Exception ex)
        {
            // Logged, not thrown. The database change is already done and cannot be undone from
            // here, so the temporary is left in place.
            _log.LogWarning(ex, "No se pudo mover {Temporal} a {Final}; queda el temporal.",
                p.Temporal, p.Final);
        }
    }

    private async Task BorrarTemporalAsync(string temporal, CancellationToken ct)
    {
        try
        {
            await _almacen.BorrarAsync(temporal, ct);
        }
        catch (Exception ex)
        {
            // Logged, not thrown, so the remaining items are still cleaned up and restored.
            _log.LogWarning(ex, "No se pudo borrar el temporal {Temporal}.", temporal);
        }
    }

    /// <summary>Estado del lote de un contexto; vive mientras vive el contexto.</summary>
    private sealed class Estado
    {
        /// <summary>
        /// Lote holds items of the save in progress. Pendientes holds items already saved that wait
        /// for their transaction to end.
        /// </summary>
        public List<Pendiente> Lote { get; } = [];
        public List<Pendiente> Pendientes { get; } = [];
    }

    /// <summary>Un movimiento temporal -> definitivo; la transaccion decide cuando se hace.</summary>
    private sealed record Pendiente(string Temporal, string Final, Guid? Transaccion, Deshacer? Undo);

    /// <summary>Lo que hay que hacer para devolver el PDF a la entidad si se revierte el guardado.</summary>
    private sealed record Deshacer(
        EntityEntry Entrada,
        string Propiedad,
        string Navegacion,
        byte[] Contenido,
        ArchivoAlmacen Archivo,
        bool Nuevo,
        string HuellaAnterior,
        int TamanoAnterior,
        DateTime GuardadoAnterior,
        DateTime? BorradoAnterior);
}
