using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Genera en segundo plano los paquetes de una exportación masiva. Cada ZIP se
/// escribe aparte y se publica de forma atómica: un archivo solo existe cuando
/// está completo, así que la descarga nunca entrega uno a medias.
/// </summary>
public sealed class GenerarExportacionJob
{
    private readonly ExportadorCfdi _exportador;
    private readonly CarpetaExportaciones _carpeta;
    private readonly AppDbContext _db;

    /// <summary>
    /// Dependencias que Hangfire inyecta y reinyecta al reconstruir la tarea desde
    /// su serialización.
    /// </summary>
    public GenerarExportacionJob(ExportadorCfdi exportador, CarpetaExportaciones carpeta, AppDbContext db)
    {
        _exportador = exportador;
        _carpeta = carpeta;
        _db = db;
    }

    /// <summary>
    /// Punto de entrada del job: genera cada paquete que falte, en orden, y
    /// registra el resultado en la bitácora. Un paquete ya publicado no se
    /// vuelve a escribir.
    /// </summary>
    [Queue("exportacion")]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(string usuario, Guid id, CancellationToken ct)
    {
        var estado = _carpeta.Leer(usuario, id);
        if (estado == null)
        {
            return; // El archivo se purgó antes de que el job corriera.
        }

        var meta = estado.Meta;
        try
        {
            // Package indexes run from 1 to TotalPaquetes, the same numbering RutaPaquete and
            // RutaTemporal receive.
            for (var indice = 1; indice <= meta.TotalPaquetes; indice++)
            {
                // This check runs before each package, so a purge during the job stops generation
                // before the next package is written.
                if (_carpeta.Leer(usuario, id) == null)
                {
                    return; // Se purgó a mitad de generación: no hay nada que registrar.
                }
                // The final path is checked, not the temporary one, so a rerun resumes after the
                // last published package.
                if (File.Exists(_carpeta.RutaPaquete(usuario, id, indice)))
                {
                    continue; // Paquete ya publicado de un intento anterior.
                }

                var temporal = _carpeta.RutaTemporal(usuario, id, indice);
                // The using block closes the stream before Publicar runs, so every byte is flushed
                // first.
                await using (var archivo = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await _exportador.EscribirPaqueteAsync(
                        meta.Filtro, meta.Corte, indice, archivo, ct);
                }
                _carpeta.Publicar(usuario, id, indice);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation skips this block, so temporary files from a cancelled run are not
            // deleted here.
            BorrarTemporales(usuario, id, meta.TotalPaquetes);
            if (_carpeta.Leer(usuario, id) == null)
            {
                return; // Se purgó durante la generación: no quedan paquetes que contar.
            }
            try
            {
                _carpeta.RegistrarError(usuario, id, ex.Message);
            }
            catch (Exception errorAlRegistrar) when (errorAlRegistrar is IOException or UnauthorizedAccessException)
            {
                return; // El registro del error también tiene que ignorar la purga.
            }
            // The database entry is written only once the error is already recorded in the export
            // folder.
            await RegistrarAsync(meta, exito: false,
                $"Exportación {id:N} de {usuario} falló: {Recortar(ex.Message)}", ct);
            return;
        }

        await RegistrarAsync(meta, exito: true,
            $"Exportación {id:N} de {usuario}: {meta.TotalCfdi} CFDI en {meta.TotalPaquetes} paquete(s) generada.", ct);
    }

    /// <summary>
    /// Limpia los paquetes a medias tras un error para que un reintento vuelva a
    /// partir de un estado conocido.
    /// </summary>
    private void BorrarTemporales(string usuario, Guid id, int totalPaquetes)
    {
        for (var indice = 1; indice <= totalPaquetes; indice++)
        {
            try
            {
                File.Delete(_carpeta.RutaTemporal(usuario, id, indice));
            }
            catch (Exception borrar) when (borrar is IOException or UnauthorizedAccessException)
            {
                // Se quedará como .tmp y la purga lo levanta sola: no amerita fallar el job.
            }
        }
    }

    private async Task RegistrarAsync(MetaExportacion meta, bool exito, string mensaje, CancellationToken ct)
    {
        try
        {
            // EmpresaId is set only when the export covers exactly one company; otherwise it is
            // null.
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = meta.EmpresaIds.Count == 1 ? meta.EmpresaIds[0] : null,
                Tipo = TipoEvento.Exportacion,
                Exito = exito,
                Mensaje = Recortar(mensaje),
            });
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clearing drops the unsaved LogEvento, so a later SaveChanges on this context does
            // not try to insert it again.
            _db.ChangeTracker.Clear(); // Reintentarlo solo repetiría la misma falla.
        }
    }

    /// <summary>
    /// This is applied to the exception text and to the whole message, so the stored message never
    /// exceeds 1000 characters.
    /// </summary>
    private static string Recortar(string texto)
        => texto.Length > 1000 ? texto[..1000] : texto;
}
