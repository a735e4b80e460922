using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Vacía los XML viejos del almacén en tandas cortas y conserva los que siguen
/// referenciados.
/// </summary>
public sealed class VaciadoAlmacenJob(
    AppDbContext db,
    IAlmacenArchivosEscritura almacen,
    TimeProvider reloj,
    IBackgroundJobClient jobs)
{
    /// <summary>Archivos revisados por ronda.</summary>
    public const int TandaXml = 200;

    /// <summary>
    /// Valor de TablaOrigen en FallaVaciadoAlmacen para los XML viejos.
    /// </summary>
    public const string TablaXmlViejo = "XmlViejo";

    /// <summary>
    /// Largo máximo del motivo anotado.
    /// </summary>
    private const int LargoMaximoMotivo = 1000;

    /// <summary>
    /// Tope de la corrida entera: al llegarle, sale y se encola la siguiente.
    /// </summary>
    public static readonly TimeSpan TiempoMaximoCorrida = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Estado de una ejecución que sigue de una tanda a la otra.
    /// </summary>
    private sealed class Corrida
    {
        public int XmlBorrados;
        public int XmlConservados;
        public int Fallidos;

        public IEnumerator<string>? Viejos;
        public bool XmlAgotado;

        /// <summary>
        /// Rutas ya anotadas como conservadas, con su intento más reciente.
        /// </summary>
        public Dictionary<string, DateTime> Anotadas = null!;

        /// <summary>
        /// Rutas que todavía registran CfdiDescargado o RetencionDescargada fuera
        /// de documentos/.
        /// </summary>
        public HashSet<string> RutasViejasEnBase = null!;

        /// <summary>
        /// Última revisión registrada; null si no hubo.
        /// </summary>
        public DateTime? UltimaRevision;

        /// <summary>
        /// true si se borró o conservó algún archivo en la corrida.
        /// </summary>
        public bool Cambio;

        /// <summary>
        /// Rutas procesadas en toda la corrida; indica si la última vuelta avanzó.
        /// </summary>
        public int Intentos;
    }

    /// <summary>
    /// The lock is held for up to 600 seconds, longer than the five-minute run limit. A run that
    /// re-enqueues itself therefore waits for the previous run to release the lock instead of
    /// overlapping it.
    /// </summary>
    [DisableConcurrentExecution(600)]
    public async Task<ResumenVaciado> EjecutarAsync(CancellationToken ct)
    {
        // Only the state row with Id 1 is read. If that row is missing, the run stops here as if
        // the migration were unfinished.
        var estado = await db.EstadosMigracionAlmacen.AsNoTracking().FirstOrDefaultAsync(e => e.Id == 1, ct);

        // No arranca antes de terminada la migración.
        if (estado?.MigracionTerminadaUtc == null)
        {
            return new(0, 0, 0, 0, false);
        }

        // El vaciado ya terminó.
        if (estado.VaciadoTerminadoUtc != null)
        {
            return new(0, 0, 0, 0, true);
        }

        var corrida = new Corrida { UltimaRevision = estado.UltimaRevisionUtc };
        var inicio = reloj.GetUtcNow();
        int vueltas = 0;
        bool ultimaConNuevos;

        try
        {
            while (true)
            {
                var antes = corrida.Intentos;
                await VaciarXmlViejosAsync(corrida, ct);
                vueltas++;

                // A round makes no new attempts only when the enumeration has run out, because
                // skipped paths never end a round early.
                ultimaConNuevos = corrida.Intentos > antes;
                // Time is checked only between rounds, so a run can exceed five minutes by up to
                // one batch of 200 files.
                if (!ultimaConNuevos || reloj.GetUtcNow() - inicio >= TiempoMaximoCorrida)
                {
                    break;
                }

                // The tracker is cleared so that rows loaded in earlier rounds do not pile up
                // across batches.
                db.ChangeTracker.Clear();
            }
        }
        finally
        {
            // The enumerator outlives each round, so it is disposed here even on an exception or
            // cancellation.
            corrida.Viejos?.Dispose();
        }

        var terminado = corrida.XmlAgotado;
        // VaciadoTerminadoUtc is written on every run that gets this far, whether or not anything
        // changed.
        await GuardarEstadoAsync(terminado, ct);

        // Cortó por tiempo y sigue pendiente: se encola la siguiente corrida.
        if (ultimaConNuevos && !terminado)
        {
            jobs.Enqueue<VaciadoAlmacenJob>(j => j.EjecutarAsync(CancellationToken.None));
        }

        if (corrida.Cambio)
        {
            jobs.Schedule<Pendientes.EvaluacionPendientesJob>(
                j => j.EjecutarInstalacionAsync(CancellationToken.None), Pendientes.AvisoPendientesHangfire.Retraso);
        }

        return new(corrida.XmlBorrados, corrida.XmlConservados, corrida.Fallidos, vueltas, terminado);
    }

    /// <summary>
    /// Revisa hasta <see cref="TandaXml"/> XML viejos; al agotarlos borra las
    /// carpetas vacías.
    /// </summary>
    private async Task VaciarXmlViejosAsync(Corrida c, CancellationToken ct)
    {
        if (c.XmlAgotado) return;
        c.Viejos ??= almacen.EnumerarXmlViejos().GetEnumerator();

        // The annotations are loaded once per run. Ordinal keys match the exact path comparisons
        // used elsewhere.
        c.Anotadas ??= (await db.FallasVaciadoAlmacen.AsNoTracking()
                .Where(f => f.TablaOrigen == TablaXmlViejo && f.RutaRelativa != null)
                .Select(f => new { f.RutaRelativa, f.IntentoUtc })
                .ToListAsync(ct))
            .ToDictionary(f => f.RutaRelativa!, f => f.IntentoUtc, StringComparer.Ordinal);

        int lote = 0;
        // Skipped paths do not count toward the batch, so one round may walk past many annotated
        // paths beyond 200.
        while (lote < TandaXml)
        {
            if (!c.Viejos.MoveNext())
            {
                // The enumeration is marked exhausted before the folder cleanup, so a failure
                // there still lets the run be saved as finished.
                c.XmlAgotado = true;

                try
                {
                    almacen.BorrarCarpetasVaciasViejas();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Las carpetas se reintentan en la siguiente corrida.
                }

                return;
            }

            var ruta = c.Viejos.Current;

            // Anotada y sin revisión posterior al intento: no se reintenta.
            if (c.Anotadas.TryGetValue(ruta, out var intentoFalla)
                && (c.UltimaRevision == null || intentoFalla >= c.UltimaRevision.Value))
            {
                continue;
            }

            lote++;
            c.Intentos++;
            await ProcesarXmlViejoAsync(c, ruta, ct);
        }
    }

    /// <summary>
    /// Revisa una ruta de XML viejo: la conserva si sigue referenciada en la base,
    /// por una firma o por un reporte; si no, la borra.
    /// </summary>
    private async Task ProcesarXmlViejoAsync(Corrida c, string ruta, CancellationToken ct)
    {
        // These paths are loaded on the first processed path and reused for the rest of the run.
        c.RutasViejasEnBase ??= await RutasViejasEnBaseAsync(ct);

        if (c.RutasViejasEnBase.Contains(ruta))
        {
            await ConservarAsync(c, ruta, empresaId: null, carpeta: null,
                "hay registros del XML en la base", ct);
            return;
        }

        int? empresaId = null;
        string? carpeta = null;
        var partes = ruta.Split('/');
        // Paths with any other shape skip the signature and report check and go straight to the
        // file check.
        if (RutaXmlViejaReconocida(partes, out var empresaIdReconocida, out var retencion, out var carpetaReconocida))
        {
            empresaId = empresaIdReconocida;
            carpeta = carpetaReconocida;
            // Example: "12/retenciones/2023-05/a.xml" gives the variants "2023-05" and
            // "retenciones-xml/2023/2023-05".
            var variantes = new[]
            {
                carpeta,
                (retencion ? "retenciones-xml" : "xml") + "/" + carpeta.Substring(0, 4) + "/" + carpeta,
            };

            if (await db.EmpresaFirmas.AsNoTracking()
                    .AnyAsync(f => f.EmpresaId == empresaIdReconocida
                            && f.PeriodoClave != null && variantes.Contains(f.PeriodoClave), ct)
                || await db.ReportesFinalizados.AsNoTracking()
                    .AnyAsync(r => variantes.Contains(r.PeriodoClave), ct))
            {
                await ConservarAsync(c, ruta, empresaId, carpeta,
                    "referenciado por una firma o un reporte", ct);
                return;
            }
        }

        try
        {
            var evidencia = await almacen.Stat(ruta, ct);
            // If the file is not found, nothing is deleted, annotated or counted.
            if (evidencia is not Encontrado)
            {
                return;
            }

            if (await FirmaValidacion.BytesSonZipAsync(await almacen.LeerAsync(ruta, ct)))
            {
                await ConservarAsync(c, ruta, empresaId, carpeta, "no pudo abrirse", ct);
                return;
            }

            await almacen.BorrarAsync(ruta, ct);
            c.XmlBorrados++;
            c.Cambio = true;

            // A successful delete also drops any earlier conservation annotation for the same
            // path.
            var fallo = await db.FallasVaciadoAlmacen.FirstOrDefaultAsync(
                f => f.TablaOrigen == TablaXmlViejo && f.RutaRelativa == ruta, ct);
            if (fallo != null)
            {
                db.FallasVaciadoAlmacen.Remove(fallo);
                await db.SaveChangesAsync(ct);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La siguiente corrida vuelve a revisar el archivo.
            c.Fallidos++;
            return;
        }
    }

    /// <summary>
    /// Ruta relativa conocida de un XML viejo: {empresaId}/YYYY-MM/archivo.xml
    /// o {empresaId}/retenciones/YYYY-MM/archivo.xml.
    /// </summary>
    private static bool RutaXmlViejaReconocida(string[] partes, out int empresaId, out bool retencion, out string? carpeta)
    {
        empresaId = 0;
        retencion = false;
        carpeta = null;

        var largo = partes.Length;

        // The digit check rejects input that int.TryParse would accept, such as "+12" or " 12".
        // Digit runs that overflow an int still fail TryParse.
        if (largo is not (3 or 4) || !partes[0].All(char.IsAsciiDigit) || !int.TryParse(partes[0], out empresaId))
        {
            return false;
        }

        if (partes.Length == 4)
        {
            if (partes[1] != "retenciones")
            {
                return false;
            }

            retencion = true;
        }

        // partes[^2] is the month folder in both shapes: index 1 of 3 or index 2 of 4.
        var anio = partes[^2];
        if (!EsCarpetaMes(anio)
            || !partes[^1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        carpeta = anio;
        return true;
    }

    private static bool EsCarpetaMes(string texto)
    {
        // Only the shape is checked, so "2023-13" passes.
        return texto.Length is 7 && texto[4] is '-'
            && texto.Substring(0, 4).All(char.IsAsciiDigit)
            && texto.Substring(5).All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Ruta relativa sin raíz, sin barras invertidas, sin unidad y sin segmentos
    /// vacíos, "." o "..".
    /// </summary>
    internal static bool RutaSegura(string ruta)
    {
        return ruta.Length > 0
            && !ruta.StartsWith('/')
            && !ruta.Contains('\\')
            && !ruta.Contains(':')
            && ruta.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
    }

    private async Task<HashSet<string>> RutasViejasEnBaseAsync(CancellationToken ct)
    {
        // Only Cfdis needs a null filter, because RutaArchivo is nullable there.
        var cfdis = await db.Cfdis.AsNoTracking()
            .Where(x => x.RutaArchivo != null && !x.RutaArchivo.StartsWith("documentos/"))
            .Select(x => x.RutaArchivo!)
            .ToListAsync(ct);
        var retenciones = await db.Retenciones.AsNoTracking()
            .Where(r => !r.RutaArchivo.StartsWith("documentos/"))
            .Select(r => r.RutaArchivo)
            .ToListAsync(ct);
        return cfdis.Concat(retenciones).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Anota la ruta como conservada con su motivo, o actualiza la anotación, y
    /// la cuenta.
    /// </summary>
    private async Task ConservarAsync(
        Corrida c, string ruta, int? empresaId, string? carpeta, string motivo, CancellationToken ct)
    {

        // The row is tracked so that a second conservation updates it in place instead of adding a
        // duplicate.
        var fila = await db.FallasVaciadoAlmacen.FirstOrDefaultAsync(
            f => f.TablaOrigen == TablaXmlViejo && f.RutaRelativa == ruta, ct);

        if (fila is null)
        {
            db.FallasVaciadoAlmacen.Add(new FallaVaciadoAlmacen
            {
                TablaOrigen = TablaXmlViejo,
                RutaRelativa = ruta,
                EmpresaId = empresaId,
                Carpeta = carpeta,
                Motivo = Recortar(motivo),
                IntentoUtc = Ahora(),
            });
        }
        else
        {
            fila.EmpresaId = empresaId;
            fila.Carpeta = carpeta;
            fila.Motivo = Recortar(motivo);
            fila.IntentoUtc = Ahora();
        }

        await db.SaveChangesAsync(ct);
        c.XmlConservados++;
        c.Cambio = true;
        // This calls Ahora() a second time, so the local timestamp can differ slightly from the
        // stored IntentoUtc.
        c.Anotadas[ruta] = Ahora();
    }

    private async Task GuardarEstadoAsync(bool terminado, CancellationToken ct)
    {
        var estado = await db.EstadosMigracionAlmacen.FirstOrDefaultAsync(e => e.Id == 1, ct);

        if (estado is null)
        {
            return;
        }

        // The first finish time is kept, and an unfinished run clears it.
        estado.VaciadoTerminadoUtc = terminado ? estado.VaciadoTerminadoUtc ?? Ahora() : null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// UtcDateTime gives a DateTime whose Kind is Utc.
    /// </summary>
    private DateTime Ahora() => reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Example: a 1500-character motive is stored as its first 1000 characters.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length > LargoMaximoMotivo ? texto[..LargoMaximoMotivo] : texto;
}
