/*
 * Downloads every package of a retention batch already marked Listo, opens each ZIP in memory,
 * parses its XML entries, and records each retention as a new row or as a duplicate of one already
 * known. Pending rows and log entries accumulate in the context and are written by a single
 * SaveChangesAsync at the end, after which the batch becomes Completado. On any failure the
 * context is cleared, the batch is reloaded, the error is recorded, and the exception is rethrown.
 * The batch is set to Error only once it is older than the configured window. RegistroRetenciones
 * only adds log rows to the context, so a save must follow each call.
 */
using System.IO.Compression;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Descarga los paquetes de un lote de retenciones que ya quedó Listo (el
/// verificador se encargó de eso), extrae cada retención y la guarda. No vuelve a
/// preguntarle al SAT si quedó listo ni pregunta los paquetes: todo lo que necesita
/// ya está en <see cref="LoteRetenciones.IdsPaquetesSat"/>.
/// </summary>
public sealed class DescargadorRetenciones
{
    private readonly AppDbContext _db;
    private readonly ISatRetencionesClient _cliente;
    private readonly IAlmacenArchivos _almacen;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Age in days, counted from the batch's CreadoUtc, after which a failed download sets the
    /// batch to Error instead of leaving it for another run.
    /// </summary>
    private readonly int _diasSinRespuesta;
    private readonly TimeProvider _reloj;

    public DescargadorRetenciones(
        AppDbContext db,
        ISatRetencionesClient cliente,
        IAlmacenArchivos almacen,
        ISecretProtector protector,
        Microsoft.Extensions.Options.IOptions<OpcionesVerificarLotes>? opciones = null,
        TimeProvider? reloj = null)
    {
        _db = db;
        _cliente = cliente;
        _almacen = almacen;
        _protector = protector;
        // With no options supplied, the value comes from a freshly constructed
        // OpcionesVerificarLotes.
        _diasSinRespuesta = opciones?.Value.DiasSinRespuesta
             ?? new OpcionesVerificarLotes().DiasSinRespuesta;
        // This clock is used only for the retry-window check; row timestamps below use
        // DateTime.UtcNow directly.
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns the counts of new, duplicate and rejected retentions; a batch in any state other
    /// than Listo yields (0, 0, 0) and nothing is changed.
    /// </summary>
    public async Task<ResultadoDescargaPaquetes> DescargarAsync(int loteId, CancellationToken ct)
    {
        // This runs outside the try, so a missing batch id throws without any error being recorded
        // on a batch.
        var lote = await _db.LotesRetenciones.Include(l => l.Empresa)
            .FirstAsync(l => l.Id == loteId, ct);
        if (lote.Estado != EstadoLote.Listo)
            return new ResultadoDescargaPaquetes(0, 0, 0);

        var empresa = lote.Empresa;
        var canceladas = lote.FiltroEstadoComprobante == EstadoComprobante.Cancelado;
        var nuevos = 0;
        var duplicados = 0;
        var rechazados = 0;

        try
        {
            // Built inside the try, so a credential failure is recorded on the batch like a
            // download failure.
            var credenciales = CredencialesRetenciones.De(empresa, _protector);

            // The ids are a comma-separated list: "A, B,," yields "A" and "B", while null or empty
            // yields no packages and the batch still completes with zero counts.
            foreach (var idPaquete in (lote.IdsPaquetesSat ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var zipBytes = await _cliente.DescargarPaqueteAsync(credenciales, empresa.Rfc, idPaquete, ct);

                // Only entries ending in .xml, in any letter case, are read; all other entries are
                // skipped.
                using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
                foreach (var entrada in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    using var contenidoMem = new MemoryStream();
                    await using (var flujo = entrada.Open())
                        await flujo.CopyToAsync(contenidoMem, ct);
                    var contenido = contenidoMem.ToArray();

                    RetencionDatos datos;
                    // A parse failure counts as rejected and is logged, and processing continues;
                    // cancellation is not caught here.
                    try { datos = RetencionParser.Parse(contenido); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        rechazados++;
                        RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, false,
                            $"Se rechazó '{entrada.FullName}' del paquete {idPaquete}: {ex.Message}");
                        continue;
                    }

                    // The tracked Local set is also checked because nothing is saved until the
                    // end, so a UUID added earlier in this same run is invisible to the database
                    // query.
                    var existente = await _db.Retenciones.FirstOrDefaultAsync(
                         r => r.EmpresaId == empresa.Id && r.Uuid == datos.Uuid, ct)
                     ?? _db.Retenciones.Local.FirstOrDefault(
                            r => r.EmpresaId == empresa.Id && r.Uuid == datos.Uuid);

                    if (existente is not null)
                    {
                        // Ya lo teníamos: la misma retención puede llegar en más de
                        // un paquete.
                        duplicados++;
                        // Receives the stored path, the expected path and the fresh content, plus
                        // a setter through which it can change the existing row's RutaArchivo.
                        await DescargaXML.Core.Almacen.ReparacionXmlAlmacen.ReponerAsync(
                            _db, _almacen, "Retenciones", existente.Id,
                            existente.RutaArchivo,
                            DescargaXML.Core.Almacen.RutasAlmacen.Retencion(empresa.Rfc, datos.RfcEmisor, datos.FechaExpedicion, datos.Uuid),
                            contenido, d => existente.RutaArchivo = d, ct);
                        // Si el lote es de canceladas, que la retención venga en el
                        // paquete significa que quedó cancelada.
                        if (canceladas && !existente.EsCancelada)
                        {
                            existente.EsCancelada = true;
                            existente.FechaDeteccionCancelacionUtc = DateTime.UtcNow;
                        }
                        continue;
                    }

                    // The file is written to storage right away, while its row is only persisted
                    // by the final SaveChangesAsync.
                    var ruta = DescargaXML.Core.Almacen.RutasAlmacen.Retencion(empresa.Rfc, datos.RfcEmisor, datos.FechaExpedicion, datos.Uuid);
                    await _almacen.GuardarAsync(ruta, contenido, ct);

                    _db.Retenciones.Add(new RetencionDescargada
                    {
                        EmpresaId = empresa.Id,
                        LoteRetencionesId = lote.Id,
                        Uuid = datos.Uuid,
                        Tipo = lote.Tipo,
                        RfcEmisor = datos.RfcEmisor,
                        NombreEmisor = datos.NombreEmisor,
                        RfcReceptor = datos.RfcReceptor ?? string.Empty,
                        NumRegIdTribReceptor = datos.NumRegIdTribReceptor,
                        NombreReceptor = datos.NombreReceptor,
                        FechaExpedicion = datos.FechaExpedicion,
                        Ejercicio = datos.Ejercicio,
                        MesInicial = datos.MesInicial,
                        MesFinal = datos.MesFinal,
                        CveRetenc = datos.CveRetenc,
                        DescRetenc = datos.DescRetenc,
                        Complementos = datos.ComplementosTexto,
                        MontoTotalOperacion = datos.MontoTotalOperacion,
                        MontoTotalGravado = datos.MontoTotalGravado,
                        MontoTotalExento = datos.MontoTotalExento,
                        MontoTotalRetenido = datos.MontoTotalRetenido,
                        RutaArchivo = ruta,
                        EstadoCarga = EstadoCfdi.Descargado,
                        EsCancelada = canceladas,
                        FechaDeteccionCancelacionUtc = canceladas ? DateTime.UtcNow : null,
                        CreadoUtc = DateTime.UtcNow,
                    });
                    nuevos++;
                }
            }

            // Completado is set only after every package has been processed, so a failure in any
            // package never reaches this line.
            lote.Estado = EstadoLote.Completado;
            lote.UltimoError = null;
            RegistroRetenciones.Log(_db, lote, TipoEvento.DescargaSat, true,
                $"Descarga completada: {nuevos} retenciones nuevas, {duplicados} ya existían, {rechazados} rechazadas.");
            await _db.SaveChangesAsync(ct);
            return new ResultadoDescargaPaquetes(nuevos, duplicados, rechazados);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Discards every pending change from this run, including the new retentions and the
            // Completado state, so only the error details below get saved.
            _db.ChangeTracker.Clear();
            var actual = await _db.LotesRetenciones.FirstAsync(l => l.Id == loteId, ct);
            actual.UltimoError = RegistroRetenciones.Recortar(ex.Message);
            // Igual que el resto de las descargas: reintentar hasta un límite y
            // luego darse por vencido, para no dejar un lote eternamente "en
            // proceso" si el portal no deja de fallar.
            var venceLaVentana = actual.CreadoUtc < _reloj.GetUtcNow().UtcDateTime
                .AddDays(-_diasSinRespuesta);
            if (venceLaVentana)
                actual.Estado = EstadoLote.Error;
            RegistroRetenciones.Log(_db, actual, TipoEvento.DescargaSat, false,
                venceLaVentana
                    ? "Falló la descarga de retenciones: " + ex.Message
                    : "Falló la descarga de retenciones; se vuelve a intentar en la siguiente corrida: " + ex.Message);
            await _db.SaveChangesAsync(ct);
            // Rethrown after the save so the caller still sees the failure.
            throw;
        }
    }
}

internal static class RegistroRetenciones
{
    public static void Log(AppDbContext db, LoteRetenciones lote, TipoEvento tipo, bool exito, string mensaje)
    {
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = lote.EmpresaId,
            LoteRetencionesId = lote.Id,
            Tipo = tipo,
            Exito = exito,
            Mensaje = Recortar(mensaje),
        });
    }

    /// <summary>
    /// Used when no batch entity is at hand; loteId may be null.
    /// </summary>
    public static void LogEmpresa(AppDbContext db, int empresaId, int? loteId, TipoEvento tipo, bool exito, string mensaje)
    {
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = empresaId,
            LoteRetencionesId = loteId,
            Tipo = tipo,
            Exito = exito,
            Mensaje = Recortar(mensaje),
        });
    }

    /// <summary>
    /// Caps messages at 4000 characters: a 4500-character text keeps its first 4000.
    /// </summary>
    public static string Recortar(string texto) =>
        texto.Length <= 4000 ? texto : texto[..4000];
}
