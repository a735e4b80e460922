/*
 * Applies an update plan in fixed phases and reports the outcome. The phases are: stop the
 * service, run preflight checks, stop the pool and back up the database, back up files, close busy
 * processes, replace and delete files, run special steps, start the pool and site, probe /Login,
 * and write the installed manifest. After each phase the shared Progreso is saved to progreso.json
 * so that ReanudarAsync can undo an interrupted run. A failure before any file changes only
 * restarts the site. A later failure goes through RevertirAsync, which copies backups back,
 * deletes new files, restores the database when the pool had started, and restarts. Every path
 * builds its result through Resultado.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Http;
namespace Pelterio.Actualizaciones.Aplicador;
/// <summary>Ejecuta un <see cref="PlanAplicacion"/> y devuelve su <see cref="ResultadoAplicacion"/>.</summary>
public sealed class EjecutorPlan(ConfiguracionActualizador config, string raizDatos, Efectos efectos, TimeProvider reloj)
{
    /// <summary>
    /// Timeouts for the service stop, the /Login probe and the process shutdown. The 300-second
    /// text in the failure message at the probe matches EsperaSitio and has to follow it if it
    /// changes.
    /// </summary>
    private static readonly TimeSpan EsperaServicio = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan EsperaSitio = TimeSpan.FromSeconds(300);
    private static readonly TimeSpan EsperaProcesos = TimeSpan.FromSeconds(30);
    private const string Interrumpida = "El Aplicador se interrumpió; se restauró la versión anterior.";
    private const string InterrumpidaAntesDeCambiar = "El Aplicador se interrumpió antes de cambiar archivos.";
    private readonly RutasActualizador _rutas = new(raizDatos);
    private readonly IReadOnlyDictionary<DestinoArchivo, string> _raices = config.Raices();
    /// <summary>
    /// Special steps get a "temporal" subfolder of the data root as their work folder.
    /// </summary>
    private readonly PasosEspeciales _pasos = new(efectos.Procesos, Path.Combine(raizDatos, "temporal"));
    /// <summary>
    /// Plain http on localhost at the configured port; every start and revert checks this URL.
    /// </summary>
    private Uri UrlLogin => new($"http://localhost:{config.Puerto}/Login");
    public async Task<ResultadoAplicacion> EjecutarAsync(PlanAplicacion plan, CancellationToken ct)
    {
        var progreso = new Progreso();
        try
        {
            efectos.Servicios.Detener(config.NombreServicio, EsperaServicio);
            // The space requirement is the summed size of the files to replace, which is 0 for a
            // plan that only deletes.
            var pospuesto = await new ComprobacionesPrevias(efectos.Sql, efectos.Disco).EvaluarAsync(
                raizDatos, plan.Reemplazar.Sum(a => a.Tamano), ct);
            if (pospuesto is not null)
                return Resultado(plan, EstadoReporte.Pospuesta, CodigosReporte.Mensaje(pospuesto.Codigo),
                    progreso, pospuesto.Detalle);
        }
        catch (Exception ex)
        {
            // A throwing check ends as Revertida because nothing has been touched yet.
            return Resultado(plan, EstadoReporte.Revertida, CodigosReporte.Mensaje("comprobacion-previa"),
                progreso, $"Comprobaciones previas: {ex.Message}");
        }

        try
        {
            efectos.Iis.DetenerAppPool(config.AppPool);
            // RutaBak is set before the first Escribir, so a saved progress file always records
            // the database backup taken in this phase.
            progreso.RutaBak = await efectos.Sql.RespaldarAsync($"antes_{plan.Version}", ct);
            progreso.Fase = FaseAplicacion.Respaldo;
            // This is the first write of progreso.json. If the run is interrupted before it, a
            // resume finds no progress and only brings the site back up.
            Escribir(plan, progreso);
        }
        catch (Exception ex)
        {
            // The failure can only come from stopping the pool, the database backup or this first
            // write, so no files have changed and only the site needs starting.
            return await RevertirSinCambiosAsync(plan, progreso, "respaldo-base", $"Respaldo de la base: {ex.Message}");
        }
        try
        {
            // If this fails partway, the in-memory progress already lists the files backed up so
            // far, and RevertirAsync restores only those.
            RespaldarArchivos(plan, progreso);
            Escribir(plan, progreso);
        }
        catch (Exception ex)
        {
            // PoolArrancado is still false here, so the revert does not restore the database.
            return await RevertirAsync(plan, progreso, CodigosReporte.Mensaje("respaldo-archivos"), ex.Message, ct);
        }
        // codigoFase supplies the report code for exceptions that are not FalloAplicacion, and it
        // moves forward as the phases advance.
        var codigoFase = "reemplazo";
        try
        {
            progreso.Fase = FaseAplicacion.Reemplazo;
            Escribir(plan, progreso);
            // Solo si hay algo que cambiar: un lote de solo datos no está abierto por ningún lado.
            if (Cambia(plan, DestinoArchivo.Navegador))
                await CerrarProcesosAsync(config.CarpetaNavegador, "navegador", "navegador-ocupado");
            // Example: a plan that only touches Sitio files closes neither the browser nor the
            // certificate tool.
            if (Cambia(plan, DestinoArchivo.Certificados))
                await CerrarProcesosAsync(config.CarpetaCertificados, "herramienta de certificados", "certificados-ocupado");
            ReemplazarYEliminar(plan);
            progreso.Fase = FaseAplicacion.Pasos;
            Escribir(plan, progreso);
            // From here, an ordinary exception raised by a step is reported as "paso-especial".
            codigoFase = "paso-especial";
            foreach (var paso in plan.Pasos)
                await _pasos.EjecutarAsync(paso, plan.CarpetaPreparacion);
            progreso.Fase = FaseAplicacion.Arranque;
            // PoolArrancado is saved before the pool starts, so any later revert also restores the
            // database, because the running site may already have written to it.
            progreso.PoolArrancado = true;
            Escribir(plan, progreso);
            codigoFase = "sitio-no-responde";
            efectos.Iis.IniciarAppPool(config.AppPool);
            efectos.Iis.IniciarSitio(config.Sitio);
            if (!await efectos.Sitio.RespondeAsync(UrlLogin, EsperaSitio))
                throw new FalloAplicacion("sitio-no-responde", "El inicio de sesión no respondió en 300 segundos.");
            // The code falls back to "reemplazo" so that a failed manifest write is not reported
            // as a site problem.
            codigoFase = "reemplazo";
            ArchivoJson.Escribir(_rutas.ManifiestoInstalado, plan.SobreManifiestoNuevo);
        }
        catch (Exception ex)
        {
            // A FalloAplicacion carries its own code, such as "navegador-ocupado", and that code
            // overrides codigoFase.
            var codigo = ex is FalloAplicacion fallo ? fallo.Codigo : codigoFase;
            return await RevertirAsync(plan, progreso, CodigosReporte.Mensaje(codigo), ex.Message, ct);
        }
        // The progress file is deleted so that a later resume does not revert a successful run.
        BorrarProgreso(plan);
        // The run counts as Aplicada even if the registry update fails; that failure only shows up
        // as the detail.
        return Resultado(plan, EstadoReporte.Aplicada, null, progreso, ActualizarEntrada(plan));
    }
    /// <summary>Actualiza la versión de la entrada de Aplicaciones instaladas. Sin registro no hace nada; si la escritura
    /// falla devuelve el motivo como detalle, sin deshacer la actualización ya aplicada.</summary>
    private string? ActualizarEntrada(PlanAplicacion plan)
    {
        if (efectos.Registro is null)
            return null;
        try
        {
            // The size passed is the site folder's size in KB after the update.
            EntradaDesinstalacion.ActualizarVersion(efectos.Registro, config.Sitio, plan.Version,
                EntradaDesinstalacion.TamanoKb(config.CarpetaSitio));
            return null;
        }
        catch (Exception ex)
        {
            return "No se actualizó la entrada de Aplicaciones instaladas: " + ex.Message;
        }
    }
    /// <summary>Retoma una corrida interrumpida a partir de su progreso guardado. Sin progreso solo se levanta el sitio;
    /// con él se revierte lo aplicado.</summary>
    public async Task<ResultadoAplicacion> ReanudarAsync(PlanAplicacion plan, CancellationToken ct)
    {
        // Progress is looked up under this plan version's backup folder.
        var progreso = ArchivoJson.Leer<Progreso>(Progreso.Ruta(_rutas, plan.Version));
        if (progreso is null)
        {
            try
            {
                // Se retoma levantando lo que siguiera abajo: jamás se reemplaza el sitio de vuelta.
                efectos.Iis.IniciarAppPool(config.AppPool);
                efectos.Iis.IniciarSitio(config.Sitio);
                // Even when the site answers, the result is Revertida, because the update was not
                // applied.
                if (await efectos.Sitio.RespondeAsync(UrlLogin, EsperaSitio))
                    return Resultado(plan, EstadoReporte.Revertida, CodigosReporte.Mensaje("interrumpido"),
                        new Progreso(), InterrumpidaAntesDeCambiar);
            }
            catch (Exception ex)
            {
                // Starting the pool or site threw, so the result is Fallida rather than Revertida.
                return Resultado(plan, EstadoReporte.Fallida, CodigosReporte.Mensaje("sitio-no-responde"),
                    new Progreso(), $"El Aplicador se interrumpió antes de cambiar archivos. El sitio no arrancó: {ex.Message}");
            }
            // The site started but /Login gave no answer within EsperaSitio.
            return Resultado(plan, EstadoReporte.Fallida, CodigosReporte.Mensaje("sitio-no-responde"),
                new Progreso(), "El Aplicador se interrumpió antes de cambiar archivos. El sitio no respondió en /Login.");
        }
        // A run that reached Reemplazo or a later phase (Pasos, Arranque) is treated as if the
        // pool had started, so its database backup is restored as well.
        progreso.PoolArrancado = progreso.PoolArrancado || progreso.Fase >= FaseAplicacion.Reemplazo;
        return await RevertirAsync(plan, progreso, CodigosReporte.Mensaje("interrumpido"), Interrumpida, ct);
    }
    /// <summary>Falla antes de cambiar un solo archivo: dejar el servicio detenido cortaría lo que seguía sano. Solo el sitio se levanta.</summary>
    private async Task<ResultadoAplicacion> RevertirSinCambiosAsync(PlanAplicacion plan, Progreso progreso, string codigo, string detalle)
    {
        try
        {
            efectos.Iis.IniciarAppPool(config.AppPool);
            efectos.Iis.IniciarSitio(config.Sitio);
            // The site is probed here too, so a pool that starts but never serves is reported as
            // Fallida.
            if (!await efectos.Sitio.RespondeAsync(UrlLogin, EsperaSitio))
                return Resultado(plan, EstadoReporte.Fallida, CodigosReporte.Mensaje("sitio-no-responde"),
                    progreso, $"{detalle} El sitio no respondió en /Login.");
        }
        catch (Exception ex)
        {
            return Resultado(plan, EstadoReporte.Fallida, CodigosReporte.Mensaje("sitio-no-responde"),
                progreso, $"{detalle} El sitio no arrancó: {ex.Message}");
        }
        // Any progress file left by the first write is removed, so a resume will not try to revert
        // files that never changed.
        BorrarProgreso(plan);
        return Resultado(plan, EstadoReporte.Revertida, CodigosReporte.Mensaje(codigo), progreso, detalle);
    }
    /// <summary>
    /// Restores the files, then the database if needed, then starts the site. Any failure ends as
    /// Fallida with the backup paths and keeps the progress file, so a later resume can retry.
    /// </summary>
    private async Task<ResultadoAplicacion> RevertirAsync(PlanAplicacion plan, Progreso progreso, string mensaje, string detalle, CancellationToken ct)
    {
        try
        {
            // Detener un pool ya detenido no tiene efecto; si el sitio anda apagado (manifiesto roto) hay que seguir igual.
            try { efectos.Iis.DetenerAppPool(config.AppPool); } catch (Exception) { /* ya estaba detenido */ }
            // Files are restored before the database and before the pool starts, so the site never
            // comes up on half-restored files.
            RestaurarArchivos(plan, progreso);
            // The database is restored only when the pool may have run against the new version and
            // a backup exists.
            if (progreso.PoolArrancado && progreso.RutaBak is not null)
                await efectos.Sql.RestaurarAsync(progreso.RutaBak, ct);
            efectos.Iis.IniciarAppPool(config.AppPool);
            efectos.Iis.IniciarSitio(config.Sitio);
            if (!await efectos.Sitio.RespondeAsync(UrlLogin, EsperaSitio))
                throw new FalloAplicacion("restauracion", "El sitio no respondió en /Login tras revertir.");
        }
        catch (Exception ex)
        {
            // The detail gives the backup path, or "ninguno" when no backup was taken, plus the
            // backup folder for a manual restore.
            return Resultado(plan, EstadoReporte.Fallida, CodigosReporte.Mensaje("restauracion"), progreso,
                $"{detalle} | La reversión falló: {ex.Message} Respaldo de la base: {progreso.RutaBak ?? "ninguno"}. " +
                $"Carpeta de respaldos: {_rutas.CarpetaRespaldos(plan.Version)}.");
        }
        // The progress file is deleted only after a successful revert.
        BorrarProgreso(plan);
        return Resultado(plan, EstadoReporte.Revertida, mensaje, progreso, detalle);
    }
    private static bool Cambia(PlanAplicacion plan, DestinoArchivo destino)
        => plan.Reemplazar.Any(archivo => archivo.Destino == destino) || plan.Eliminar.Any(archivo => archivo.Destino == destino);
    private async Task CerrarProcesosAsync(string carpeta, string nombre, string codigo)
    {
        // The call returns how many processes survived the wait. For example, 2 survivors abort
        // with "2 proceso(s) … siguen vivos".
        var restantes = await efectos.Procesos.TerminarEnCarpetaAsync(carpeta, EsperaProcesos);
        if (restantes > 0)
            throw new FalloAplicacion(codigo, $"{restantes} proceso(s) de {nombre} siguen vivos en {carpeta}.");
    }
    private void RespaldarArchivos(PlanAplicacion plan, Progreso progreso)
    {
        // A file that is not on disk yet is recorded in Nuevos rather than backed up, so a revert
        // deletes it.
        foreach (var archivo in plan.Reemplazar)
        {
            var origen = Resolver(archivo.Destino, archivo.Ruta);
            if (File.Exists(origen))
                RespaldarUno(plan, progreso, archivo.Destino, archivo.Ruta, origen);
            else
                progreso.Nuevos.Add(new EntradaArchivo(archivo.Destino, archivo.Ruta));
        }
        // Lo que el lote manda borrar también va al respaldo: un eliminado por error debe poder volver.
        foreach (var archivo in plan.Eliminar)
        {
            var origen = Resolver(archivo.Destino, archivo.Ruta);
            // A listed deletion that is already absent has nothing to back up and is skipped.
            if (File.Exists(origen))
                RespaldarUno(plan, progreso, archivo.Destino, archivo.Ruta, origen);
        }
    }
    private void RespaldarUno(PlanAplicacion plan, Progreso progreso, DestinoArchivo destino, string ruta, string origen)
    {
        // The backup keeps the relative path under a lowercase folder named after the destination.
        Archivos.Copiar(origen, RutaRespaldo(plan.Version, destino, ruta));
        progreso.Respaldados.Add(new EntradaArchivo(destino, ruta));
    }
    private void ReemplazarYEliminar(PlanAplicacion plan)
    {
        // Each staged file is read from the staging folder under the name that Archivos.ValidarSha
        // returns for its hash.
        foreach (var archivo in plan.Reemplazar)
            Archivos.Copiar(Path.Combine(plan.CarpetaPreparacion, Archivos.ValidarSha(archivo.Sha256)),
                Resolver(archivo.Destino, archivo.Ruta));
        // Lo que ya no existe se da por eliminado (RestaurarArchivos devuelve los respaldados y borra lo nuevo).
        foreach (var archivo in plan.Eliminar)
        {
            var origen = Resolver(archivo.Destino, archivo.Ruta);
            // The existence check keeps a re-run from failing on files that were already removed.
            if (File.Exists(origen)) File.Delete(origen);
        }
    }
    private void RestaurarArchivos(PlanAplicacion plan, Progreso progreso)
    {
        foreach (var archivo in progreso.Respaldados) // en orden inverso no aporta nada: son rutas distintas
            Archivos.Copiar(RutaRespaldo(plan.Version, archivo.Destino, archivo.Ruta), Resolver(archivo.Destino, archivo.Ruta));
        foreach (var archivo in progreso.Nuevos)
        {
            var origen = Resolver(archivo.Destino, archivo.Ruta);
            // The check lets a resumed revert run again after part of the new files were already
            // deleted.
            if (File.Exists(origen)) File.Delete(origen);
        }
    }
    /// <summary>Resuelve el par (destino, ruta) a su raíz y rechaza las rutas que pertenecen a los datos preservados del cliente.</summary>
    private string Resolver(DestinoArchivo destino, string ruta)
    {
        // Only the first segment is checked, splitting on either separator. For example,
        // "a/b\c.dll" checks "a".
        if (Preservados.EsPreservado(ruta.Split('/', '\\')[0]))
            throw new InvalidDataException($"La ruta {ruta} pertenece a los datos del cliente.");
        // The lookup throws KeyNotFoundException if the configuration has no root for the
        // destination.
        return Archivos.Contenida(_raices[destino], ruta);
    }
    private string RutaRespaldo(string version, DestinoArchivo destino, string ruta)
        => Archivos.Contenida(Path.Combine(_rutas.CarpetaRespaldos(version), destino.ToString().ToLowerInvariant()), ruta);
    private void Escribir(PlanAplicacion plan, Progreso progreso)
        => ArchivoJson.Escribir(Progreso.Ruta(_rutas, plan.Version), progreso);
    private void BorrarProgreso(PlanAplicacion plan)
    {
        // A missing folder raises DirectoryNotFoundException, which is an IOException, so it is
        // ignored as well.
        try { File.Delete(Progreso.Ruta(_rutas, plan.Version)); } catch (IOException) { }
    }
    private ResultadoAplicacion Resultado(PlanAplicacion plan, EstadoReporte estado, string? mensaje, Progreso progreso, string? detalle = null)
        => new(plan.Version, estado, mensaje, progreso.RutaBak, _rutas.CarpetaRespaldos(plan.Version), reloj.GetUtcNow(), detalle);
}
