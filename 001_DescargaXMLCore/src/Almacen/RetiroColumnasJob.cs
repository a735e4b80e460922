/*
 * Moves values out of retirable columns. Binary PDF columns are copied to the file store and
 * linked through an ArchivoAlmacen row before being nulled. Text columns are nulled only once
 * ResultadoComprimido decompresses to the same JSON. EjecutarAsync runs rounds over the columns
 * ExisteAsync reports, walking at most Tanda new ids per column from a cursor kept in Corrida, and
 * only in the first round retrying up to MaximoReintentos recorded failures, oldest first.
 * Failures live in FallasVaciadoAlmacen keyed by clave and id and are removed on success or once
 * the value is gone. The change tracker is cleared between steps so later SaveChangesAsync calls
 * never save stale entities left by raw SQL updates or failed steps.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

// Retiro por tandas de los PDF que quedan en columnas de binarios y del JSON del IVA que queda como texto.
// Los PDF pasan al almacén de archivos y el JSON a su columna comprimida; la columna de cada registro se vacía
// solo tras comprobar la copia, y la columna entera se elimina cuando ya no le queda ningún valor
public sealed class RetiroColumnasJob(AppDbContext db, IAlmacenArchivosEscritura almacen, TimeProvider reloj,
    IBackgroundJobClient jobs)
{
    /// <summary>
    /// Cap on new ids tried per column in one round; a round that tries none ends the run.
    /// </summary>
    public const int Tanda = 50;
    /// <summary>
    /// Cap on recorded failures retried per column, and only in the first round of a run.
    /// </summary>
    public const int MaximoReintentos = 20;
    /// <summary>
    /// Checked only between rounds, so a round already started finishes even past this budget.
    /// </summary>
    public static readonly TimeSpan TiempoMaximoCorrida = TimeSpan.FromMinutes(5);
    /// <summary>
    /// RegistrarFallaAsync truncates longer reasons to this many characters before saving.
    /// </summary>
    private const int LargoMaximoMotivo = 1000;
    public const string MotivoDistintos = "columna y archivo distintos del registro";
    public const string MotivoArchivoDistinto = "archivo distinto del registro";
    /// <summary>
    /// True only for the two reasons ConArchivoAsync gives when hashes disagree: column against
    /// record, or stored file against record.
    /// </summary>
    public static bool EsMotivoDeHuellasDistintas(string motivo) =>
        motivo == MotivoDistintos || motivo == MotivoArchivoDistinto;

    /// <summary>
    /// Hangfire runs this method one at a time under a distributed lock, waiting up to 600 seconds
    /// to get it.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task<ResumenRetiro> EjecutarAsync(CancellationToken ct)
    {
        var c = new Corrida();
        var inicio = reloj.GetUtcNow();
        var vueltas = 0;
        var ultimaConNuevos = false;
        // With no column left no round runs, vueltas stays 0 and GuardarEstadoAsync does not set
        // the start time.
        var existentes = await ColumnasExistentesAsync(ct);
        if (existentes.Count > 0)
        {
            while (true)
            {
                // Only new ids add to Intentos, so retries alone never keep the loop going.
                var antes = c.Intentos;
                // reintentar is true only when vueltas is 0, so failures are retried once per run.
                await UnaVueltaAsync(c, vueltas == 0, ct);
                vueltas++;
                // Example: a round that tries 50 new ids continues; the next, finding none, stops
                // the loop even if time remains.
                ultimaConNuevos = c.Intentos > antes;
                if (!ultimaConNuevos || reloj.GetUtcNow() - inicio >= TiempoMaximoCorrida)
                    break;
                // Each round starts with an empty tracker so entities from the previous round are
                // not reused.
                db.ChangeTracker.Clear();
            }
        }
        // Checked again because rounds may have dropped columns through EliminarSiVaciaAsync.
        existentes = await ColumnasExistentesAsync(ct);
        var terminado = existentes.Count == 0;
        if (terminado)
            await LimpiarHistoriaAsync(c, ct);
        await GuardarEstadoAsync(terminado, vueltas > 0, ct);
        // Re-enqueued only when the time budget cut off a round that still found new ids; a run
        // that stopped for lack of new ids is not re-enqueued even if columns remain.
        if (ultimaConNuevos && !terminado)
            jobs.Enqueue<RetiroColumnasJob>(j => j.EjecutarAsync(CancellationToken.None));
        // Cambio is set by any nulled value, dropped column or recorded failure; the evaluation is
        // delayed by AvisoPendientesHangfire.Retraso.
        if (c.Cambio)
            jobs.Schedule<EvaluacionPendientesJob>(j => j.EjecutarInstalacionAsync(CancellationToken.None), AvisoPendientesHangfire.Retraso);
        return new ResumenRetiro(c.Escritos, c.Repuestos, c.Vaciados, c.Eliminadas, c.Fallidos, vueltas, terminado);
    }

    /// <summary>
    /// Keeps the order of SqlRetiroColumnas.Columnas, filtered by ExisteAsync.
    /// </summary>
    private async Task<List<SqlRetiroColumnas.ColumnaRetirable>> ColumnasExistentesAsync(CancellationToken ct)
    {
        var lista = new List<SqlRetiroColumnas.ColumnaRetirable>();
        foreach (var col in SqlRetiroColumnas.Columnas)
            if (await ColumnasRetiro.ExisteAsync(db, col, ct)) lista.Add(col);
        return lista;
    }

    /// <summary>
    /// Per column: clean stale failures, walk ids, then try to drop the column.
    /// </summary>
    private async Task UnaVueltaAsync(Corrida c, bool primera, CancellationToken ct)
    {
        foreach (var col in await ColumnasExistentesAsync(ct))
        {
            var clave = ColumnasRetiro.Clave(col);
            await LimpiarFallasObsoletasAsync(col, clave, ct);
            await RecorrerAsync(c, col, clave, reintentar: primera, ct);
            db.ChangeTracker.Clear();
            if (await ColumnasRetiro.EliminarSiVaciaAsync(db, col, ct))
            {
                c.Eliminadas++;
                c.Cambio = true;
                // Once the column is dropped ExisteAsync no longer finds it, so this second
                // cleanup removes every failure left for the key.
                await LimpiarFallasObsoletasAsync(col, clave, ct);
            }
        }
    }

    // Primero los registros nuevos a partir del último Id, sin los que ya tienen falla; después se reintentan
    // las fallas más antiguas. Así un fallo viejo no impide avanzar por los ids pendientes
    private async Task RecorrerAsync(Corrida c, SqlRetiroColumnas.ColumnaRetirable col, string clave,
        bool reintentar, CancellationToken ct)
    {
        // Deferred query re-evaluated on each fetch; ids that already have a failure for this key
        // are skipped in the new-id pass.
        var ids = ColumnasRetiro.IdsConValor(db, col).Where(id => !db.FallasVaciadoAlmacen.Any(
            f => f.TablaOrigen == clave && f.IdOrigen == id));
        var intentados = new HashSet<int>();
        // Cursors live only in Corrida, so every run starts again from the lowest id.
        var ultimo = c.Cursores.GetValueOrDefault(clave);
        // Usually two fetches at most: if 30 ids remain past the cursor, all 30 are processed and
        // the next fetch returns none.
        while (intentados.Count < Tanda)
        {
            var lote = await ids.Where(id => id > ultimo).OrderBy(id => id)
                .Take(Tanda - intentados.Count).ToListAsync(ct);
            if (lote.Count == 0) break;
            foreach (var id in lote)
            {
                // The cursor moves before processing, so an id that fails is not picked again in
                // later rounds of the same run.
                ultimo = c.Cursores[clave] = id;
                intentados.Add(id);
                await ProcesarAsync(c, col, clave, id, ct);
            }
        }
        c.Intentos += intentados.Count;
        if (!reintentar) return;
        // Las fallas se intentan al final para no ocupar toda la tanda con fallos sabidos
        var conFalla = await db.FallasVaciadoAlmacen.AsNoTracking().Where(f => f.TablaOrigen == clave && f.IdOrigen != null)
            .OrderBy(f => f.IntentoUtc).Select(f => f.IdOrigen!.Value).ToListAsync(ct);
        // Ids just tried in the new-id pass are left out so no id is processed twice in one round.
        var orden = conFalla.Where(id => !intentados.Contains(id)).Take(MaximoReintentos).ToList();
        if (orden.Count == 0) return;
        // Only failures whose row still has a value are retried; the result is put back in the
        // oldest-first order of orden because the SQL result order is not guaranteed.
        var vigentes = await ColumnasRetiro.IdsConValor(db, col).Where(id => orden.Contains(id)).ToListAsync(ct);
        foreach (var id in vigentes.OrderBy(id => orden.IndexOf(id)))
            await ProcesarAsync(c, col, clave, id, ct);
    }

    /// <summary>
    /// A null result means nothing to do or a lost race: not counted, and any failure row stays. A
    /// reason becomes a failure; anything else counts as nulled and clears the failure.
    /// </summary>
    private async Task ProcesarAsync(Corrida c, SqlRetiroColumnas.ColumnaRetirable col, string clave, int id,
        CancellationToken ct)
    {
        // Each id starts with an empty tracker so one id's entities never leak into another's
        // save.
        db.ChangeTracker.Clear();
        var propios = new List<string>();
        try
        {
            var r = col.EsTexto ? await ProcesarIvaAsync(col, id, ct) : await ProcesarPdfAsync(c, col, clave, id, propios, ct);
            if (r is null) return;
            if (r.Value.Motivo is { } motivo) { await RegistrarFallaAsync(c, clave, id, motivo, ct); return; }
            c.Vaciados++;
            c.Cambio = true;
            await QuitarFallaAsync(clave, id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cleared so RegistrarFallaAsync does not also save entities left tracked by the
            // failed step.
            db.ChangeTracker.Clear();
            await RegistrarFallaAsync(c, clave, id, ex.Message, ct);
        }
        finally
        {
            // propios holds only temporary files not yet moved into place, so the finished file is
            // never deleted here.
            foreach (var prop in propios) await BorrarSeguroAsync(prop);
            db.ChangeTracker.Clear();
        }
    }

    private async Task<Resultado?> ProcesarPdfAsync(Corrida c, SqlRetiroColumnas.ColumnaRetirable col, string clave,
        int id, List<string> propios, CancellationToken ct)
    {
        var bytes = await ColumnasRetiro.LeerBytesAsync(db, col, id, ct);
        // No value left: the failure is cleared and nothing is counted.
        if (bytes is null) { await QuitarFallaAsync(clave, id, ct); return null; }
        var fk = ColumnasRetiro.ColumnaFk(col);
        // An empty array is nulled without writing a file, matched against the same empty value.
        if (bytes.Length == 0)
            return await VaciarPdfAsync(col, fk, id, null, bytes, ct) ? Resultado.Vaciado : null;
        var huellaColumna = ReglasPdfAlmacen.Huella(bytes);
        var archivoId = await ColumnasRetiro.LeerFkAsync(db, col, id, ct);
        // Without a linked record the file is written new; with one it is checked against that
        // record.
        return archivoId is null
            ? await EscribirNuevoAsync(c, col, id, fk, bytes, huellaColumna, propios, ct)
            : await ConArchivoAsync(c, col, id, fk, archivoId.Value, bytes, huellaColumna, propios, ct);
    }

    // Escribe el PDF en una ruta libre y lo comprueba con la huella; en una transacción crea el registro del archivo
    // y vacía la columna. Si otro proceso ya cambió la fila, no se confirma y el archivo escrito se borra
    private async Task<Resultado?> EscribirNuevoAsync(Corrida c, SqlRetiroColumnas.ColumnaRetirable col, int id, string fk,
        byte[] bytes, string huella, List<string> propios, CancellationToken ct)
    {
        // The row is loaded to get its destination; a missing row means it is gone and nothing is
        // done.
        var entidad = await db.FindAsync(TipoEntidad(col), [id], ct);
        if (entidad is null) return null;
        // The slot is matched by the column name plus "PorGuardar"; having none throws, which
        // ProcesarAsync records as a failure.
        var propiedad = col.Columna + "PorGuardar";
        var ranura = ReglasPdfAlmacen.Ranuras(db.Entry(entidad), e => RfcDeAsync(c, e, ct))
            .FirstOrDefault(r => r.PropiedadPdf == propiedad)
            ?? throw new InvalidOperationException($"Sin regla de destino para {col.Tabla}.{col.Columna}.");
        var destino = await ranura.Destino(ct);
        var rfc = await RfcDeAsync(c, destino.EmpresaId, ct);
        var ruta = await RutaLibreAsync(RutasAlmacen.Pdf(rfc, destino.Carpeta, destino.Tipo, destino.NombreArchivo), ct);
        // Writing to a unique temporary name and then moving without replacing means a file
        // already at ruta is never overwritten.
        var provisional = $"{ruta}.tmp-{Guid.NewGuid():N}";
        await almacen.GuardarAsync(provisional, bytes, ct);
        // Registered so ProcesarAsync deletes it on any early exit; removed once the move
        // succeeds.
        propios.Add(provisional);
        if (ReglasPdfAlmacen.Huella(await almacen.LeerAsync(provisional, ct)) != huella)
            throw new IOException("La copia en el almacén no coincide con el PDF de la columna.");
        // A false move means ruta was taken in the meantime; the id is left for another attempt.
        if (!await almacen.MoverSinReemplazarAsync(provisional, ruta, ct)) return null;
        propios.Remove(provisional);
        if (ReglasPdfAlmacen.Huella(await almacen.LeerAsync(ruta, ct)) != huella)
        {
            await BorrarSeguroAsync(ruta);
            throw new IOException("El archivo del almacén no coincide con el PDF de la columna.");
        }
        // From here the file exists at ruta, so any path that does not commit must decide whether
        // to delete it.
        var committed = false;
        try
        {
            await using var transaccion = await db.Database.BeginTransactionAsync(ct);
            var archivo = new ArchivoAlmacen
            {
                EmpresaId = destino.EmpresaId,
                Tipo = destino.Tipo,
                Carpeta = destino.Carpeta,
                RutaRelativa = ruta,
                HuellaSha256 = huella,
                TamanoBytes = bytes.Length,
                GuardadoUtc = Ahora()
            };
            db.ArchivosAlmacen.Add(archivo);
            await db.SaveChangesAsync(ct);
            var consulta = SqlRetiroColumnas.Obtener(col.Tabla, col.Columna);
            // The update applies only if the row still has no link and still holds the bytes read;
            // otherwise 0 rows change and the new record is rolled back.
            var filas = await db.Database.ExecuteSqlRawAsync(
                $"UPDATE [{consulta.Tabla}] SET [{fk}] = {{0}}, [{consulta.Columna}] = NULL " +
                $"WHERE [Id] = {{1}} AND [{fk}] IS NULL AND [{consulta.Columna}] = {{2}}",
                [archivo.Id, id, bytes], ct);
            // CancellationToken.None keeps the rollback from being skipped by a cancelled token.
            if (filas == 0) { await transaccion.RollbackAsync(CancellationToken.None); return null; }
            await transaccion.CommitAsync(ct);
            committed = true;
        }
        finally
        {
            // The file is deleted only if no ArchivoAlmacen row references ruta, so a file another
            // process linked is kept.
            if (!committed)
            {
                db.ChangeTracker.Clear();
                if (!await db.ArchivosAlmacen.AsNoTracking().AnyAsync(a => a.RutaRelativa == ruta, CancellationToken.None))
                    await BorrarSeguroAsync(ruta);
            }
        }
        c.Escritos++;
        return Resultado.Vaciado;
    }

    // La columna solo se vacía si su huella coincide con la del registro; el archivo que falta se repone antes
    private async Task<Resultado?> ConArchivoAsync(Corrida c, SqlRetiroColumnas.ColumnaRetirable col, int id, string fk,
        int archivoId, byte[] bytes, string huellaColumna, List<string> propios, CancellationToken ct)
    {
        // Each check below returns a failure reason and leaves the column untouched.
        var archivo = await db.ArchivosAlmacen.AsNoTracking().FirstOrDefaultAsync(a => a.Id == archivoId, ct);
        if (archivo is null) return Resultado.Falla("el archivo ligado no existe en la base");
        if (!VaciadoAlmacenJob.RutaSegura(archivo.RutaRelativa)) return Resultado.Falla("ruta del archivo no válida");
        if (huellaColumna != archivo.HuellaSha256) return Resultado.Falla(MotivoDistintos);
        // Once the file is marked deleted by the deadline, it is not written back; the column is
        // simply nulled.
        if (archivo.BorradoPorPlazoUtc is not null)
            return await VaciarPdfAsync(col, fk, id, archivoId, bytes, ct) ? Resultado.Vaciado : null;
        var existe = await almacen.ExisteAsync(archivo.RutaRelativa, ct);
        // igual needs both existence and a matching hash; a present file with another hash is a
        // failure, never overwritten.
        var igual = existe && ReglasPdfAlmacen.Huella(await almacen.LeerAsync(archivo.RutaRelativa, ct)) == archivo.HuellaSha256;
        if (existe && !igual) return Resultado.Falla(MotivoArchivoDistinto);
        if (!igual)
        {
            // The missing file is rewritten through a temporary name, the same way
            // EscribirNuevoAsync does.
            var temporal = $"{archivo.RutaRelativa}.tmp-{Guid.NewGuid():N}";
            await almacen.GuardarAsync(temporal, bytes, ct);
            propios.Add(temporal);
            if (ReglasPdfAlmacen.Huella(await almacen.LeerAsync(temporal, ct)) != archivo.HuellaSha256)
                throw new IOException("La copia en el almacén no coincide con el PDF de la columna.");
            // False when another process put a file at the path first; nothing is counted.
            if (!await almacen.MoverSinReemplazarAsync(temporal, archivo.RutaRelativa, ct)) return null;
            propios.Remove(temporal);
            if (ReglasPdfAlmacen.Huella(await almacen.LeerAsync(archivo.RutaRelativa, ct)) != archivo.HuellaSha256)
                throw new IOException("El archivo repuesto no coincide con el registro.");
            c.Repuestos++;
        }
        return await VaciarPdfAsync(col, fk, id, archivoId, bytes, ct) ? Resultado.Vaciado : null;
    }

    /// <summary>
    /// True only if a row changed. With archivoId the row must still link to that record and hold
    /// the same bytes; without it only the bytes are compared.
    /// </summary>
    private async Task<bool> VaciarPdfAsync(SqlRetiroColumnas.ColumnaRetirable col, string fk, int id, int? archivoId,
        byte[] bytes, CancellationToken ct)
    {
        var consulta = SqlRetiroColumnas.Obtener(col.Tabla, col.Columna);
        var filas = archivoId is not null
            ? await db.Database.ExecuteSqlRawAsync(
                $"UPDATE [{consulta.Tabla}] SET [{consulta.Columna}] = NULL WHERE [Id] = {{0}} AND [{fk}] = {{1}} " +
                $"AND [{consulta.Columna}] = {{2}}", [id, archivoId.Value, bytes], ct)
            : await db.Database.ExecuteSqlRawAsync(
                $"UPDATE [{consulta.Tabla}] SET [{consulta.Columna}] = NULL WHERE [Id] = {{0}} " +
                $"AND [{consulta.Columna}] = {{1}}", [id, bytes], ct);
        return filas > 0;
    }

    // El JSON solo se vacía si el resultado comprimido existe y al descomprimirlo devuelve el mismo texto;
    // si falta, se comprime y se guarda antes. El vaciado vuelve a comprobar ambos valores dentro de SQL
    private async Task<Resultado?> ProcesarIvaAsync(SqlRetiroColumnas.ColumnaRetirable col, int id, CancellationToken ct)
    {
        var json = await ColumnasRetiro.LeerTextoAsync(db, col, id, ct);
        // A null or empty text counts as no value: its failure is cleared and nothing is counted.
        if (string.IsNullOrEmpty(json)) { await QuitarFallaAsync(ColumnasRetiro.Clave(col), id, ct); return null; }
        var comprimido = await db.DeterminacionesIva.AsNoTracking().Where(d => d.Id == id)
            .Select(d => d.ResultadoComprimido).FirstOrDefaultAsync(ct);
        if (comprimido is null)
        {
            var nuevo = CompresionResultadoIva.Comprimir(json);
            // A round trip that does not return the exact text, compared ordinally, is recorded as
            // a failure and nothing is stored.
            if (!string.Equals(CompresionResultadoIva.Descomprimir(nuevo), json, StringComparison.Ordinal))
                return Resultado.Falla("la compresión no devolvió el mismo texto");
            // Stored only where ResultadoComprimido is still null; 0 rows means the row is gone or
            // was filled by someone else.
            if (await db.DeterminacionesIva.Where(d => d.Id == id && d.ResultadoComprimido == null)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.ResultadoComprimido, nuevo), ct) == 0) return null;
            // Read back so the check below and the final update use the stored value, not the
            // in-memory one.
            comprimido = await db.DeterminacionesIva.AsNoTracking().Where(d => d.Id == id)
                .Select(d => d.ResultadoComprimido).FirstOrDefaultAsync(ct);
            if (comprimido is null) return Resultado.Falla("el resultado comprimido no se guardó");
        }
        if (!string.Equals(CompresionResultadoIva.Descomprimir(comprimido), json, StringComparison.Ordinal))
            return Resultado.Falla("el resultado comprimido no coincide con el JSON");
        var consulta = SqlRetiroColumnas.Obtener(col.Tabla, col.Columna);
        // The update repeats the checks in SQL, so if either value changed after reading, 0 rows
        // change and null is returned.
        var filas = await db.Database.ExecuteSqlRawAsync($"UPDATE [{consulta.Tabla}] SET [{consulta.Columna}] = NULL " +
            $"WHERE [Id] = {{0}} AND [{consulta.Columna}] = {{1}} AND [ResultadoComprimido] = {{2}}",
            [id, json, comprimido], ct);
        return filas > 0 ? Resultado.Vaciado : null;
    }

    // Quita las fallas de la clave cuyo registro ya no tiene valor en la columna o cuya columna ya no existe
    private async Task LimpiarFallasObsoletasAsync(SqlRetiroColumnas.ColumnaRetirable col, string clave, CancellationToken ct)
    {
        // Reasons may be empty or null ids; entries with a null IdOrigen always count as stale.
        var fallas = await db.FallasVaciadoAlmacen.Where(f => f.TablaOrigen == clave).ToListAsync(ct);
        if (fallas.Count == 0) return;
        var vigentes = new HashSet<int>();
        // If the column no longer exists vigentes stays empty and every failure for the key is
        // removed.
        if (await ColumnasRetiro.ExisteAsync(db, col, ct))
        {
            var ids = fallas.Where(f => f.IdOrigen != null).Select(f => f.IdOrigen!.Value).ToList();
            vigentes = (await ColumnasRetiro.IdsConValor(db, col)
                .Where(id => ids.Contains(id)).ToListAsync(ct)).ToHashSet();
        }
        var obsoletas = fallas.Where(f => f.IdOrigen is null || !vigentes.Contains(f.IdOrigen.Value)).ToList();
        if (obsoletas.Count == 0) return;
        db.FallasVaciadoAlmacen.RemoveRange(obsoletas);
        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Runs only once every column is gone; it cleans failures for all columns, present or not.
    /// </summary>
    private async Task LimpiarHistoriaAsync(Corrida c, CancellationToken ct)
    {
        foreach (var col in SqlRetiroColumnas.Columnas)
            await LimpiarFallasObsoletasAsync(col, ColumnasRetiro.Clave(col), ct);
        // ExecuteDeleteAsync deletes in the database directly, without loading rows or using the
        // tracker.
        await db.FallasMigracionAlmacen.Where(f => f.TablaOrigen != "Cfdis" && f.TablaOrigen != "Retenciones")
            .ExecuteDeleteAsync(ct);
    }

    private async Task QuitarFallaAsync(string clave, int id, CancellationToken ct)
    {
        // Removes every row for the key and id, in case there are several.
        var fallas = await db.FallasVaciadoAlmacen.Where(f => f.TablaOrigen == clave && f.IdOrigen == id).ToListAsync(ct);
        if (fallas.Count == 0) return;
        db.FallasVaciadoAlmacen.RemoveRange(fallas);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Adds a failure or updates the existing one; the fresh IntentoUtc sends it to the back of the
    /// retry order.
    /// </summary>
    private async Task RegistrarFallaAsync(Corrida c, string clave, int id, string motivo, CancellationToken ct)
    {
        c.Fallidos++;
        c.Cambio = true;
        var texto = motivo.Length <= LargoMaximoMotivo ? motivo : motivo[..LargoMaximoMotivo];
        var falla = await db.FallasVaciadoAlmacen.FirstOrDefaultAsync(f => f.TablaOrigen == clave && f.IdOrigen == id, ct);
        if (falla is null)
            db.FallasVaciadoAlmacen.Add(new FallaVaciadoAlmacen { TablaOrigen = clave, IdOrigen = id, Motivo = texto, IntentoUtc = Ahora() });
        else { falla.Motivo = texto; falla.IntentoUtc = Ahora(); }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// State lives in a single row with Id 1, created when missing.
    /// </summary>
    private async Task GuardarEstadoAsync(bool terminado, bool hubo, CancellationToken ct)
    {
        var estado = await db.EstadosMigracionAlmacen.FirstOrDefaultAsync(e => e.Id == 1, ct);
        if (estado is null) { estado = new EstadoMigracionAlmacen { Id = 1 }; db.EstadosMigracionAlmacen.Add(estado); }
        // The start time is set only once, when a run first completes a round.
        if (hubo) estado.RetiroColumnasIniciadoUtc ??= Ahora();
        // The end time is kept once set while the job stays finished and cleared to null when
        // columns remain.
        estado.RetiroColumnasTerminadoUtc = terminado ? estado.RetiroColumnasTerminadoUtc ?? Ahora() : null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Cached per run; FirstAsync throws if the company is missing, and the id is then recorded as
    /// a failure.
    /// </summary>
    private async Task<string> RfcDeAsync(Corrida c, int empresaId, CancellationToken ct)
    {
        if (c.Rfcs.TryGetValue(empresaId, out var rfc)) return rfc;
        rfc = await db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);
        return c.Rfcs[empresaId] = rfc;
    }

    // Primera ruta que no esté ni en la base ni en el almacén, con sufijo numérico si hace falta
    private async Task<string> RutaLibreAsync(string ruta, CancellationToken ct)
    {
        var candidata = ruta;
        // Tries ruta first, then ConSufijo(ruta, 2), 3 and on, checking both the database and the
        // store, with no upper bound.
        for (var n = 2; ; n++)
        {
            if (!await db.ArchivosAlmacen.AnyAsync(a => a.RutaRelativa == candidata, ct)
                && !await almacen.ExisteAsync(candidata, ct))
                return candidata;
            candidata = RutasAlmacen.ConSufijo(ruta, n);
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so cleanup still runs after cancellation; IO and access errors
    /// are ignored so they do not replace the result being returned.
    /// </summary>
    private async Task BorrarSeguroAsync(string ruta)
    {
        try { await almacen.BorrarAsync(ruta, CancellationToken.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // Entidad de cada tabla por su nombre exacto
    private static Type TipoEntidad(SqlRetiroColumnas.ColumnaRetirable col) => col.Tabla switch
    {
        "OpinionesCumplimiento" => typeof(OpinionCumplimiento),
        "ConstanciasFiscales" => typeof(ConstanciaFiscal),
        "DocumentosDeclaracion" => typeof(DocumentoDeclaracion),
        "AcusesContabilidad" => typeof(AcuseContabilidad),
        "NotificacionesBuzon" => typeof(NotificacionBuzon),
        "VisorNominaAnual" => typeof(VisorNominaAnual),
        _ => throw new ArgumentException("Tabla sin entidad: " + col.Tabla + ".")
    };
    /// <summary>
    /// Every timestamp written here comes from the injected TimeProvider as a UTC DateTime.
    /// </summary>
    private DateTime Ahora() => reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// State of one run, shared by all rounds and columns.
    /// </summary>
    private sealed class Corrida
    {
        /// <summary>
        /// Intentos counts only new ids tried and is not returned in ResumenRetiro.
        /// </summary>
        public int Escritos, Repuestos, Vaciados, Eliminadas, Fallidos, Intentos;
        public bool Cambio;
        /// <summary>
        /// Last id processed per column key.
        /// </summary>
        public readonly Dictionary<string, int> Cursores = new();
        /// <summary>
        /// RFC per company id, read once per run.
        /// </summary>
        public readonly Dictionary<int, string> Rfcs = new();
    }

    /// <summary>
    /// A null Motivo means the column was nulled, a non-null one is a failure reason; a null
    /// Resultado? means nothing was done.
    /// </summary>
    private readonly record struct Resultado(string? Motivo)
    {
        public static Resultado Vaciado => new(null);
        public static Resultado Falla(string motivo) => new(motivo);
    }
}
