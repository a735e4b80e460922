using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Respaldos;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Ejecuta UNA eliminación completa (véase <see cref="ServicioEliminacionEmpresa"/>): respaldo previo de la empresa, borrado de sus
/// datos en base, borrado de sus archivos del almacén y constancia. Corre en un trabajo de Hangfire en la cola exportacion, sin
/// reintentos automáticos.
/// </summary>
public sealed class EliminacionEmpresaJob
{
    // Tope de archivos con error que se anotan en el detalle.
    private const int MaximoErrores = 20;
    // Formato de RFC: letras, seis dígitos y homoclave, sin espacios.
    private static readonly Regex FormatoRfc = new(@"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$", RegexOptions.CultureInvariant);

    // Borra del disco los archivos de las filas que acabamos de borrar de la base. Sólo los que quedan dentro del almacén: uno
    // fuera de él no se toca, y cuenta como problema. Estático y público para probarlo con un almacén temporal.
    // Resultado del borrado en disco. Carpeta de la empresa: sólo se marca si se borró entera.
    public sealed record ResultadoDisco(int Archivos, bool CarpetaBorrada, List<string> Errores)
    {
        /// <summary>
        /// Example: 3 files, folder deleted, no errors gives "3 archivos borrados, carpeta de la
        /// empresa borrada".
        /// </summary>
        public string Resumen() => $"{Archivos} archivos borrados"
            + (CarpetaBorrada ? ", carpeta de la empresa borrada" : "")
            + (Errores.Count == 0 ? "" : $"; {Errores.Count} problemas: {string.Join(" | ", Errores)}");
    }

    public static ResultadoDisco BorrarDelDisco(string raiz, IEnumerable<string> rutasRelativas, string rfc)
    {
        var errores = new List<string>();
        // Anotar con tope: los que pasan de MaximoErrores se descartan.
        void Error(string s) { if (errores.Count < MaximoErrores) errores.Add(s); }
        var raizCompleta = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator keeps a sibling folder from passing the prefix check: with root
        // "/datos/almacen", "/datos/almacen2/x" does not start with "/datos/almacen/".
        var limite = raizCompleta + Path.DirectorySeparatorChar;
        var borrados = 0;
        // Duplicates that differ only in case are collapsed, so the same file listed by two tables
        // is deleted and counted once.
        foreach (var ruta in rutasRelativas.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Rooted paths are rejected because Path.Combine returns the second argument unchanged
            // when it is rooted, which would ignore the store root.
            if (string.IsNullOrWhiteSpace(ruta) || Path.IsPathRooted(ruta)) { Error("ruta no válida omitida"); continue; }
            // GetFullPath resolves ".." segments before the check, so a path like "a/../../x" ends
            // up outside the root and fails the prefix test below.
            var completa = Path.GetFullPath(Path.Combine(raizCompleta, ruta));
            if (!completa.StartsWith(limite, StringComparison.OrdinalIgnoreCase)) { Error("ruta fuera del almacén omitida"); continue; }
            try
            {
                if (File.Exists(completa)) { File.Delete(completa); borrados++; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Error(ruta + ": " + ex.Message);
            }
        }
        // Carpeta de la empresa. Va por el RFC, no por filas de archivos del almacén, así que borra también archivos que no
        // tienen fila en la base. El RFC se valida antes de tocar el disco: uno irregular podría hacer que la ruta apunte fuera
        // de documentos.
        var carpetaBorrada = false;
        var rfcNormalizado = ServicioEliminacionEmpresa.NormalizarRfc(rfc);
        if (!FormatoRfc.IsMatch(rfcNormalizado))
        {
            Error("el RFC no tiene formato válido; no se borró la carpeta de la empresa");
        }
        else
        {
            var carpeta = Path.GetFullPath(Path.Combine(raizCompleta, "documentos", Almacen.RutasAlmacen.Limpiar(rfcNormalizado)));
            // The folder must sit strictly under "documentos", not just under the root, and must
            // not be "documentos" itself.
            if (!carpeta.StartsWith(limite + "documentos" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Error("la carpeta de la empresa queda fuera del almacén; no se borró");
            }
            else if (Directory.Exists(carpeta))
            {
                try
                {
                    // Files are counted before the delete because nothing is left to count
                    // afterwards. If the delete throws, the count is not added and the folder is
                    // not marked as deleted.
                    var enCarpeta = Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories).Count();
                    Directory.Delete(carpeta, true);
                    borrados += enCarpeta;
                    carpetaBorrada = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Error("carpeta " + rfcNormalizado + ": " + ex.Message);
                }
            }
        }
        return new ResultadoDisco(borrados, carpetaBorrada, errores);
    }

    private readonly AppDbContext _db;
    private readonly ServicioEliminacionEmpresa _servicio;
    private readonly RespaldoManualJob _respaldo;
    private readonly ServicioRespaldos _respaldos;
    private readonly AlmacenArchivosDisco _almacen;
    private readonly TimeProvider _reloj;

    // Punto de prueba: el borrado del almacén puede cruzar un permiso o archivo abierto que las pruebas no logran forzar, y así se
    // simula el fallo DESPUÉS de que la base ya borró. Producción usa BorrarDelDisco tal cual.
    internal Func<string, IEnumerable<string>, string, ResultadoDisco> BorradoDisco { get; set; } = BorrarDelDisco;

    public EliminacionEmpresaJob(AppDbContext db, ServicioEliminacionEmpresa servicio, RespaldoManualJob respaldo,
        ServicioRespaldos respaldos, AlmacenArchivosDisco almacen, TimeProvider reloj)
    {
        _db = db; _servicio = servicio; _respaldo = respaldo; _respaldos = respaldos; _almacen = almacen; _reloj = reloj;
    }

    /// <summary>Lo corre Hangfire. Respaldo previo de la empresa y borrado, o rechazo si la empresa está ocupada o ya no existe.</summary>
    [Queue("exportacion")]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(int solicitudId, CancellationToken ct)
    {
        var solicitud = await _db.SolicitudesEliminacionEmpresa.FirstOrDefaultAsync(x => x.Id == solicitudId, ct);
        // A missing request, or one that is no longer Pendiente, does nothing, so a repeated run
        // of the same id cannot delete twice.
        if (solicitud is null) return;
        if (solicitud.Estado != EstadoEliminacionEmpresa.Pendiente) return;
        try
        {
            await EjecutarInternoAsync(solicitud, ct);
        }
        catch (Exception ex)
        {
            // Pending tracked changes from the failed attempt are discarded, so the SaveChanges
            // inside CerrarAsync writes only the closure and not half-applied edits.
            _db.ChangeTracker.Clear();
            // Uses CancellationToken.None because the job token may already be cancelled, and the
            // outcome must still be recorded.
            var fresca = await _db.SolicitudesEliminacionEmpresa.FirstOrDefaultAsync(x => x.Id == solicitudId, CancellationToken.None);
            if (fresca is null) return;

            // Si la empresa ya no existe, el borrado quedó hecho: falló justo después, por salirse del tiempo o del disco al
            // anotar la eliminación o limpiar el almacén. Escribirlo como fallo habría contado el borrado dos veces.
            var sigue = await _db.Empresas.AnyAsync(e => e.Id == fresca.EmpresaId, CancellationToken.None);
            if (!sigue)
            {
                await _servicio.CerrarAsync(fresca, EstadoEliminacionEmpresa.Terminada,
                    "Se completó el borrado; revisa la carpeta del almacén", CancellationToken.None);
                return;
            }
            await _servicio.CerrarAsync(fresca, EstadoEliminacionEmpresa.Fallida, "Falló: " + ex.Message, CancellationToken.None);
        }
    }

    private async Task EjecutarInternoAsync(SolicitudEliminacionEmpresa s, CancellationToken ct)
    {
        var empresaId = s.EmpresaId;
        // Revisión final: si mientras esperábamos llegó una descarga o un folio manual, no se borra.
        var trabajo = await _servicio.MotivoTrabajoEnCursoAsync(empresaId, ct);
        // The first check closes as Rechazada, before any backup exists. The later check closes as
        // Fallida.
        if (trabajo is not null) { await CerrarAsync(s, EstadoEliminacionEmpresa.Rechazada, trabajo, ct); return; }

        var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
        if (empresa is null) { await CerrarAsync(s, EstadoEliminacionEmpresa.Rechazada, "La empresa ya no existe.", ct); return; }

        // Recupera antes los respaldos de una caída anterior. Si alguno sigue vivo, no se hace el respaldo previo.
        await _respaldos.CerrarInterrumpidosAsync(ct);
        // This check runs after interrupted backups are closed, so only a backup that is really
        // Pendiente or EnCurso blocks the deletion.
        var otroRespaldo = await _db.RespaldosManuales.AnyAsync(x =>
            x.Estado == EstadoRespaldo.Pendiente || x.Estado == EstadoRespaldo.EnCurso, ct);
        if (otroRespaldo)
        {
            await CerrarAsync(s, EstadoEliminacionEmpresa.Fallida,
                "Hay un respaldo en curso. Espera a que termine y vuelve a pedir la eliminación. No se borró nada.", ct);
            return;
        }

        // 1) Respaldo previo, reutilizando la tubería del respaldo manual.
        s.Estado = EstadoEliminacionEmpresa.Respaldando;
        // Saving Respaldando before the backup makes the state visible while the backup runs.
        await _db.SaveChangesAsync(ct);
        var respaldo = await HacerRespaldoAsync(s, empresa.Rfc, ct);
        // Después del respaldo se vuelve a traer la solicitud.
        s = await _db.SolicitudesEliminacionEmpresa.FirstAsync(x => x.Id == s.Id, ct);
        if (respaldo.Estado != EstadoRespaldo.Hecho)
        {
            var porque = string.IsNullOrWhiteSpace(respaldo.Error) ? "el respaldo no terminó" : respaldo.Error;
            await CerrarAsync(s, EstadoEliminacionEmpresa.Fallida, Recortar("El respaldo previo falló (" + porque + "). No se borró nada."), ct);
            return;
        }
        // Ties the request to its backup before the destructive step starts.
        s.RespaldoManualId = respaldo.Id;
        s.Estado = EstadoEliminacionEmpresa.Borrando;
        await _db.SaveChangesAsync(ct);

        // Segunda revisión, ya con el respaldo en la mano: si mientras se hacía llegó una descarga o un folio manual, se suspende
        // antes de borrar nada. El respaldo sobra, no hace daño.
        var cambio = await _servicio.MotivoTrabajoEnCursoAsync(empresaId, ct);
        if (cambio is not null)
        {
            await CerrarAsync(s, EstadoEliminacionEmpresa.Fallida,
                cambio + " No se borró nada.", ct);
            return;
        }

        // 2) Las rutas de los archivos de la empresa se anotan ANTES de borrar las filas. Se borran del disco después de la
        // transacción.
        var rutas = await RutasDeArchivosAsync(empresaId, ct);
        var conteos = new List<(string Tabla, int FilasBorradas)>();
        var eliminacion = new EliminacionEmpresa
        {
            Rfc = empresa.Rfc,
            RazonSocial = empresa.RazonSocial,
            EliminadaUtc = _reloj.GetUtcNow().UtcDateTime,
            PorUsuarioId = s.SolicitadaPorUsuarioId,
            ArchivoRespaldo = respaldo.ArchivoBase,
        };
        // 3) Borrado en base en una sola transacción: desvincular catálogos y borrar hijos antes que padres (según la clasificación),
        // y dejar la cabecera de la eliminación ya escrita. Si algo falla, la base queda intacta.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // Catalog links are cleared before any step deletes rows.
        var desvinculados = await ClasificacionDatosEmpresa.DesvincularAsync(_db, empresaId, ct);
        foreach (var paso in ClasificacionDatosEmpresa.Borrado)
        {
            var borradas = await paso.Borrar(_db, empresaId, ct);
            // Only tables with at least one deleted row appear in the detail.
            if (borradas > 0) conteos.Add((paso.Tabla, borradas));
        }
        // El detalle (qué se borró) se arma aquí; el resultado del disco se añade al final.
        eliminacion.Detalle = ArmarDetalle(conteos, desvinculados, respaldo, disco: null);
        _db.EliminacionesEmpresa.Add(eliminacion);
        await _db.SaveChangesAsync(ct);
        // After the commit the company no longer exists. Any later exception reaches the catch in
        // EjecutarAsync, which then closes the request as Terminada.
        await tx.CommitAsync(ct);

        // 4) Disco. Un fallo aquí no deshace nada: la base ya quedó limpia. Se deja terminada y se anota el problema en su mensaje.
        var advertencia = (string?)null;
        try
        {
            var resultado = BorradoDisco(_almacen.Raiz, rutas, empresa.Rfc);
            // eliminacion stays tracked after the earlier SaveChanges, so this new Detalle is
            // written by the final save.
            eliminacion.Detalle = ArmarDetalle(conteos, desvinculados, respaldo, resultado.Resumen());
            // The message shows at most three errors. Detalle carries all of them, up to
            // MaximoErrores.
            advertencia = resultado.Errores.Count == 0 ? null
                : "La base quedó limpia, pero en el almacén no se pudo borrar todo: " + string.Join(" | ", resultado.Errores.Take(3));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancelación aparte: llega al catch de arriba que anota "se completó el borrado". El resto puede ser un fallo de
            // disco y se trata como advertencia.
            eliminacion.Detalle = ArmarDetalle(conteos, desvinculados, respaldo, "no se pudo borrar el almacén: " + ex.Message);
            advertencia = "La base quedó limpia, pero falló el borrado del almacén (" + ex.Message + "). Revisa la carpeta del almacén.";
        }
        s.Estado = EstadoEliminacionEmpresa.Terminada;
        // El mensaje avisa de los archivos que quedaron por despejar.
        s.Mensaje = advertencia is null ? null : Recortar(advertencia);
        s.TerminadaUtc = _reloj.GetUtcNow().UtcDateTime;
        // CancellationToken.None is used because the data is already gone, so Terminada must be
        // recorded even if cancellation was requested.
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    // Respaldo previo: una fila de respaldo manual que se ejecuta aquí mismo con la tubería de RespaldoManualJob.
    private async Task<RespaldoManual> HacerRespaldoAsync(SolicitudEliminacionEmpresa s, string rfc, CancellationToken ct)
    {
        // With no matching user the backup is attributed to "sistema".
        var nombre = await _db.Usuarios.AsNoTracking().Where(u => u.Id == s.SolicitadaPorUsuarioId).Select(u => u.NombreUsuario).FirstOrDefaultAsync(ct);
        var respaldo = new RespaldoManual
        {
            SolicitadoPor = nombre ?? "sistema",
            SolicitadoUtc = _reloj.GetUtcNow().UtcDateTime,
            IncluyeAlmacen = true,
            Estado = EstadoRespaldo.Pendiente,
            Motivo = "Antes de eliminar " + rfc,
            // Exento de la limpieza: tras la eliminación, este respaldo es la única copia de la empresa.
            ExentoDeLimpieza = true,
        };
        _db.RespaldosManuales.Add(respaldo);
        // Saving first gives the backup row its Id, which the backup job receives.
        await _db.SaveChangesAsync(ct);

        await _respaldo.EjecutarAsync(respaldo.Id, ct);

        // AsNoTracking reads the state and file names from the database rather than any cached
        // entity.
        return await _db.RespaldosManuales.AsNoTracking().SingleAsync(x => x.Id == respaldo.Id, ct);
    }

    /// <summary>Rutas relativas de los archivos de la empresa: los del almacén, los de sus CFDI y los de sus retenciones.</summary>
    private async Task<List<string>> RutasDeArchivosAsync(int empresaId, CancellationToken ct)
    {
        var rutas = await _db.ArchivosAlmacen.AsNoTracking().Where(a => a.EmpresaId == empresaId).Select(a => a.RutaRelativa).ToListAsync(ct);
        rutas.AddRange(await _db.Cfdis.AsNoTracking().Where(c => c.EmpresaId == empresaId && c.RutaArchivo != null).Select(c => c.RutaArchivo!).ToListAsync(ct));
        rutas.AddRange(await _db.Retenciones.AsNoTracking().Where(c => c.EmpresaId == empresaId && c.RutaArchivo != "").Select(c => c.RutaArchivo!).ToListAsync(ct));
        return rutas;
    }

    private async Task CerrarAsync(SolicitudEliminacionEmpresa s, EstadoEliminacionEmpresa estado, string mensaje, CancellationToken ct)
        => await _servicio.CerrarAsync(s, estado, mensaje, ct);

    private static string ArmarDetalle(List<(string Tabla, int FilasBorradas)> conteos, Dictionary<string, int>? desvinculados, RespaldoManual respaldo, string? disco)
    {
        var partes = new StringBuilder();
        // Example: conteos [("Cfdis",12),("Retenciones",3)] gives "Borrado: Cfdis=12;
        // Retenciones=3", and an empty list gives "Borrado: sin renglones".
        partes.Append("Borrado: ").Append(conteos.Count == 0 ? "sin renglones" : string.Join("; ", conteos.Select(c => $"{c.Tabla}={c.FilasBorradas}")));
        if (desvinculados is not null) partes.Append(". Desvinculado: ").Append(string.Join("; ", desvinculados.Select(c => $"{c.Key}={c.Value}")));
        partes.Append(". Respaldo: ").Append(respaldo.ArchivoBase);
        if (respaldo.ArchivoAlmacen is not null) partes.Append(" y ").Append(respaldo.ArchivoAlmacen);
        if (disco is not null) partes.Append(". Almacén: ").Append(disco);
        return partes.ToString();
    }

    /// <summary>
    /// Caps messages at 500 characters: a 620-character text keeps its first 500.
    /// </summary>
    private static string Recortar(string texto) => texto.Length <= 500 ? texto : texto[..500];
}
