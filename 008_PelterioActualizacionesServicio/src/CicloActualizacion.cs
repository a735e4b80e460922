using Pelterio.Actualizaciones.Cliente.Aceptacion;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Firma;
using Pelterio.Actualizaciones.Cliente.Http;
using Pelterio.Actualizaciones.Cliente.Programacion;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Microsoft.Extensions.Logging;

namespace Pelterio.Actualizaciones.Servicio;

/// <summary>
/// El ciclo que el servicio del equipo repite en cada uno de sus períodos.
/// </summary>
/// <remarks>
/// Reportar antes que aplicar: si el reporte no sale por un corte de red se envía después.
/// Con jobs en curso se espera a que terminen.
///
/// Cada paso deja un reporte en cola antes que nada: si la corrida muere a la mitad, el
/// siguiente ciclo recupera todo lo que quedó sin enviar.
/// </remarks>
public sealed class CicloActualizacion : ICicloActualizacion
{
    private readonly RutasActualizador _rutas;
    private readonly Pelterio.Actualizaciones.Cliente.Http.ClienteActualizaciones _cliente;
    private readonly ISqlAgente _sql;
    private readonly IHashesInstalados _hashes;
    private readonly VerificadorManifiestos _verificador;
    private readonly TimeProvider _reloj;
    private readonly ILogger<CicloActualizacion> _logger;
    private readonly LanzadorAplicador _lanzador;
    private readonly ComprobacionesPrevias _comprobaciones;
    private readonly string _raizDatos;

    // Un plan más reciente que esto puede pertenecer a un aplicador que todavía corre.
    private static readonly TimeSpan AntiguedadParaReanudar = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan IntervaloEsperaJobs = TimeSpan.FromMinutes(1);

    public CicloActualizacion(
        ConfiguracionActualizador config,
        RutasActualizador rutas,
        ClienteActualizaciones cliente,
        ISqlAgente sql,
        IProcesos procesos,
        IEspacioDisco disco,
        IHashesInstalados hashes,
        VerificadorManifiestos verificador,
        TimeProvider reloj,
        ILogger<CicloActualizacion> logger)
    {
        _rutas = rutas;
        _cliente = cliente;
        _sql = sql;
        _hashes = hashes;
        _verificador = verificador;
        _reloj = reloj;
        _logger = logger;
        _lanzador = new LanzadorAplicador(config, rutas, procesos);
        _comprobaciones = new ComprobacionesPrevias(sql, disco);
        // La carpeta de actualizador.json es la raíz de datos con la que se comprueba el espacio.
        _raizDatos = Path.GetDirectoryName(rutas.ActualizadorJson)
            ?? throw new InvalidOperationException("La ruta de actualizador.json no está en una carpeta.");
    }

    public async Task EjecutarAsync(CancellationToken ct)
    {
        // La credencial es para toda la corrida: se lee una sola vez de LicenciaInstalacion.
        var credencial = await _sql.LeerCredencialAsync(ct);
        var estado = LeerEstado();

        // Una marca nueva de "Aplicar actualización ahora" se da por atendida al inicio.
        // Si el motor no responde, se toma como ausencia de señal.
        var solicitudSql = await LeerSolicitudSeguraAsync(ct);
        if (EsNueva(solicitudSql, estado))
        {
            // The mark is saved as attended before any network or disk work, so a run that fails
            // later does not treat the same mark as new again. HaySolicitudNuevaAsync compares
            // against this saved value.
            estado = Guardar(estado with { UltimaSolicitudAtendidaUtc = solicitudSql });
        }

        // Queued reports go out before the new result is read, so older reports keep their place
        // ahead of the result report that ProcesarResultadoAsync appends.
        estado = await EnviarPendientesAsync(estado, credencial, ct);
        estado = await ProcesarResultadoAsync(estado, credencial, ct);

        // This reads and verifies the installed manifest on every cycle, after the result has been
        // processed, and nothing is cached between runs.
        var instalado = VerificarInstalado();
        if (instalado is null)
        {
            // Sin un manifiesto instalado firmado no hay nada contra qué consultar ni con
            // qué aplicar.
            return;
        }

        // Without a credential, queued reports and any result report stay in estado.json.
        // EnviarPendientesAsync skips sending when the credential is null.
        if (credencial is null)
        {
            _logger.LogWarning("No hay credencial de instalación en LicenciaInstalacion; no se consultan actualizaciones.");
            return;
        }

        var instaladaVersion = VersionProducto.Parse(instalado.Version);
        var respuesta = await _cliente.ConsultarAsync(credencial, instaladaVersion, ct);
        if (respuesta.ErrorRed is not null)
        {
            _logger.LogInformation("No se pudo consultar dcal ({Motivo}); se reintenta en el siguiente ciclo.", respuesta.ErrorRed);
            return;
        }
        if (respuesta.Rechazo is not null || respuesta.Valor is null)
        {
            _logger.LogWarning("dcal rechazó la consulta de actualizaciones: {Motivo}", respuesta.Rechazo?.Mensaje ?? "respuesta vacía");
            return;
        }

        var consulta = respuesta.Valor;
        // The expired-license reason is checked before the full-installer flag, so it takes
        // precedence.
        if (consulta.Motivo == "LicenciaVencida")
        {
            _logger.LogWarning("dcal indica que la licencia venció ({Motivo}); no se preparan actualizaciones.", consulta.Motivo);
            return;
        }

        // Una instalación demasiado antigua necesita el instalador completo.
        if (consulta.RequiereInstaladorCompleto)
        {
            _logger.LogWarning("La instalación es demasiado antigua para actualizarse por diferencias; hace falta el instalador completo.");
            return;
        }

        if (consulta.Destino is null)
        {
            // Todavía no hay nada nuevo para este equipo.
            return;
        }
        var destino = consulta.Destino;

        var respuestaManifiesto = await _cliente.ObtenerManifiestoAsync(credencial, destino.Version, ct);
        if (respuestaManifiesto.ErrorRed is not null)
        {
            _logger.LogInformation("No se pudo obtener el manifiesto {Version} ({Motivo}).", destino.Version, respuestaManifiesto.ErrorRed);
            return;
        }
        if (respuestaManifiesto.Rechazo is not null || respuestaManifiesto.Valor is null)
        {
            _logger.LogWarning("dcal rechazó el manifiesto {Version}: {Motivo}", destino.Version, respuestaManifiesto.Rechazo?.Mensaje ?? "respuesta vacía");
            return;
        }

        var sobre = respuestaManifiesto.Valor;

        // Un manifiesto que no verifica nunca llega a copiar un archivo.
        var verificacion = _verificador.Verificar(sobre);
        var nuevo = verificacion.Manifiesto;
        // If verification fails, its error is the reason. Otherwise the version and acceptance
        // rules decide, and null means the manifest is accepted.
        var motivoRechazo = nuevo is null ? verificacion.Error ?? "Manifiesto inválido." : ValidarDestino(nuevo, destino.Version, instaladaVersion);
        if (nuevo is null || motivoRechazo is not null)
        {
            _logger.LogWarning("Se rechaza la versión {Version}: {Motivo}", destino.Version, motivoRechazo);
            // The rejection is reported as Rechazada. Nothing has been downloaded or copied at
            // this point.
            await EncolarYEnviarAsync(estado, credencial, destino.Version, EstadoReporte.Rechazada,
                CodigosReporte.Mensaje("manifiesto-invalido"), ct);
            return;
        }

        // Qué archivos y pasos cambian respecto de lo instalado.
        var diferencias = CalculadorDiferencias.Calcular(nuevo, instalado, _hashes);

        // Los SHA-256 que hay que descargar, sin repetir.
        var shas = diferencias.Descargar.Select(a => a.Sha256)
            .Concat(diferencias.PasosPorDescargar.Select(p => p.Sha256))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // El espacio se evalúa con lo que se va a reemplazar, sin los archivos del Aplicador.
        var bytesArchivos = diferencias.Reemplazar.Where(a => a.Destino != DestinoArchivo.Aplicador).Sum(a => a.Tamano);
        var motivoPrevio = await _comprobaciones.EvaluarAsync(_raizDatos, bytesArchivos, ct);
        if (motivoPrevio is not null)
        {
            _logger.LogWarning("La versión {Version} no puede aplicarse todavía: {Detalle}", nuevo.Version, motivoPrevio.Detalle);
            await EncolarYEnviarAsync(estado, credencial, nuevo.Version, EstadoReporte.Pospuesta,
                CodigosReporte.Mensaje(motivoPrevio.Codigo), ct);
            return;
        }

        // Descargar y preparar no requiere esperar a que terminen los jobs.
        var preparado = await DescargarPreparacionAsync(nuevo.Version, shas, credencial, ct);
        if (!preparado)
        {
            return;
        }

        // This is recorded only after every file is in the preparation folder.
        // ProcesarResultadoAsync clears it when a result comes back.
        estado = Guardar(estado with { VersionPreparada = nuevo.Version });

        // Se decide sobre lo que dcal responde; la aplicación automática solo vale para
        // versiones opcionales.
        var pendiente = new DestinoPendiente(
            VersionProducto.Parse(nuevo.Version),
            Automatica: destino.Automatica && nuevo.Tipo == TipoVersion.Opcional,
            Inmediata: destino.Inmediata,
            Preparada: true);

        await DecidirAsync(estado, pendiente, nuevo, sobre, diferencias, instalado, credencial, ct);
    }

    /// <summary>
    /// Indica si hay una marca de "Aplicar actualización ahora" estrictamente posterior a
    /// la última atendida.
    /// </summary>
    /// <remarks>
    /// Si el motor no responde, se toma como ausencia de señal.
    /// </remarks>
    public async Task<bool> HaySolicitudNuevaAsync(CancellationToken ct)
    {
        var solicitudSql = await LeerSolicitudSeguraAsync(ct);
        return EsNueva(solicitudSql, LeerEstado());
    }

    /// <summary>
    /// Only a strictly later mark counts, so a mark equal to the attended one is not new. A null
    /// mark is never new.
    /// </summary>
    private static bool EsNueva(DateTimeOffset? marca, EstadoActualizador estado) =>
        marca is not null && (estado.UltimaSolicitudAtendidaUtc is null || marca > estado.UltimaSolicitudAtendidaUtc);

    private async Task<DateTimeOffset?> LeerSolicitudSeguraAsync(CancellationToken ct)
    {
        try
        {
            return await _sql.LeerSolicitudAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer la marca de Aplicar ahora de la base del agente.");
            return null;
        }
    }

    // -----------------------------------------------------------------------------
    // Plan listo, jobs y lanzamiento
    // -----------------------------------------------------------------------------

    public bool ReanudarSiPendiente()
    {
        // Si ya hay resultado, el plan ya se aplicó: reanudar empezaría de nuevo y
        // contradiría "cuando el resultado regresa, no se reanuda nada".
        if (File.Exists(_rutas.ResultadoJson))
        {
            // Processing the result deletes plan.json. Until then, a plan next to a result must
            // not be launched again.
            return false;
        }

        PlanAplicacion? plan;
        try
        {
            plan = ArchivoJson.Leer<PlanAplicacion>(_rutas.PlanJson);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError(ex, "plan.json está dañado; no se reanuda nada.");
            return false;
        }
        if (plan is null)
        {
            return false;
        }

        // Un plan recién creado puede pertenecer al aplicador que todavía corre;
        // el servicio espera hasta el siguiente ciclo.
        if (_reloj.GetUtcNow() - plan.CreadoUtc <= AntiguedadParaReanudar)
        {
            _logger.LogInformation("Hay un plan reciente de la versión {Version}; no se reanuda todavía.", plan.Version);
            return false;
        }

        _logger.LogWarning("El plan de la versión {Version} quedó sin resultado; se reanuda la aplicación.", plan.Version);
        // Only the copy sent to the launcher has Reanudar set. plan.json on disk keeps its own
        // value.
        _lanzador.Lanzar(plan with { Reanudar = true });
        return true;
    }

    private async Task DecidirAsync(
        EstadoActualizador estado,
        DestinoPendiente pendiente,
        ManifiestoVersion nuevo,
        SobreManifiesto sobre,
        PlanDiferencias diferencias,
        ManifiestoVersion instalado,
        string credencial,
        CancellationToken ct)
    {
        // The wait start comes from estado.json, so a wait that began in an earlier cycle or
        // before a restart keeps its original start time.
        var esperandoDesde = estado.EsperandoJobsDesde;
        Decision decision;
        int enCurso;
        while (true)
        {
            enCurso = await _sql.ContarJobsEnCursoAsync(ct);
            decision = DecisorAplicacion.Decidir(
                pendiente,
                DecisorAplicacion.AhoraLocal(_reloj),
                enCurso,
                esperandoDesde);

            switch (decision.Accion)
            {
                case AccionAplicacion.Aplicar:
                    break;
                case AccionAplicacion.Posponer:
                {
                    _logger.LogInformation("Se pospone la aplicación de {Version}: jobs en curso.", nuevo.Version);
                    // A postponement ends the wait, so the next cycle starts a fresh wait.
                    await EncolarYEnviarAsync(estado with { EsperandoJobsDesde = null }, credencial, nuevo.Version,
                        EstadoReporte.Pospuesta, CodigosReporte.Mensaje("jobs-en-curso"), ct);
                    return;
                }
                case AccionAplicacion.EsperarJobs:
                    // Jobs sin terminar: se espera dentro de este ciclo.
                    if (esperandoDesde is null)
                    {
                        esperandoDesde = _reloj.GetUtcNow();
                        Guardar(estado with { EsperandoJobsDesde = esperandoDesde });
                        _logger.LogInformation("Hay procesos en curso; se espera a que terminen antes de aplicar {Version}.", nuevo.Version);
                    }
                    // The delay uses the injected TimeProvider, and cancellation interrupts the
                    // wait.
                    await Task.Delay(IntervaloEsperaJobs, _reloj, ct);
                    continue;
                default:
                    // Se conserva EsperandoJobsDesde para no perder el inicio de la espera
                    // entre ciclos.
                    _logger.LogInformation("La versión {Version} espera: {Motivo}.", nuevo.Version, decision.Motivo);
                    Guardar(estado with { EsperandoJobsDesde = esperandoDesde });
                    return;
            }
            // Only the Aplicar case reaches this point, because the other cases return or
            // continue. The switch break alone does not leave the loop.
            break;
        }

        _logger.LogInformation("Se aplica la versión {Version}.", nuevo.Version);

        // Files are copied before the plan is built and before Iniciado is reported. The launcher
        // runs last.
        _lanzador.CopiarArchivos(nuevo.Version, diferencias);

        var plan = ConstruirPlan(nuevo, sobre, diferencias, instalado);

        // Reportar antes que aplicar: el reporte queda en cola aunque el envío falle
        // y va en el siguiente ciclo.
        await EncolarYEnviarAsync(estado with { EsperandoJobsDesde = null }, credencial, nuevo.Version,
            EstadoReporte.Aplicando, null, ct);

        _lanzador.Lanzar(plan);
    }

    private PlanAplicacion ConstruirPlan(
        ManifiestoVersion nuevo,
        SobreManifiesto sobre,
        PlanDiferencias diferencias,
        ManifiestoVersion instalado)
    {
        // CreadoUtc is what ReanudarSiPendiente measures the two-minute age against.
        return new PlanAplicacion(
            Version: nuevo.Version,
            VersionAnterior: instalado.Version,
            SobreManifiestoNuevo: sobre,
            CarpetaPreparacion: _rutas.CarpetaPreparacion(nuevo.Version),
            Reemplazar: diferencias.Reemplazar.Where(a => a.Destino != DestinoArchivo.Aplicador).ToList(),
            Eliminar: diferencias.Eliminar.Where(a => a.Destino != DestinoArchivo.Aplicador).ToList(),
            Pasos: nuevo.Pasos,
            CreadoUtc: _reloj.GetUtcNow(),
            Reanudar: false);
    }
    /// <summary>
    /// Procesa el resultado del aplicador si regresó: se reporta y, si fue correcto, se
    /// limpia la preparación y los respaldos de versiones anteriores.
    /// Cuando el resultado regresa, no se reanuda nada.
    /// </summary>
    private async Task<EstadoActualizador> ProcesarResultadoAsync(EstadoActualizador estado, string? credencial, CancellationToken ct)
    {
        if (!File.Exists(_rutas.ResultadoJson))
        {
            return estado;
        }

        ResultadoAplicacion? resultado = null;
        try
        {
            resultado = ArchivoJson.Leer<ResultadoAplicacion>(_rutas.ResultadoJson);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError(ex, "resultado.json está dañado; se descarta.");
        }

        if (resultado is null)
        {
            // Un resultado dañado no tiene versión con que reportar: se descarta.
            File.Delete(_rutas.ResultadoJson);
            return estado;
        }

        _logger.LogInformation("Resultado de la aplicación de {Version}: {Estado}. {Mensaje}", resultado.Version, resultado.Estado, resultado.Mensaje);
        if (resultado.DetalleLocal is not null)
        {
            // Rutas locales del equipo para el diagnóstico: solo se registran, nunca se
            // envían al servidor.
            _logger.LogWarning("Detalle local de la aplicación de {Version} (no se envía a dcal): {Detalle}", resultado.Version, resultado.DetalleLocal);
        }

        // The report is queued on disk before plan.json and resultado.json are removed. If the
        // service stops in between, the next cycle processes the same result again instead of
        // losing it.
        estado = await EncolarYEnviarAsync(estado with { UltimoResultado = resultado, VersionPreparada = null },
            credencial, resultado.Version, resultado.Estado, resultado.Mensaje, ct);

        if (File.Exists(_rutas.PlanJson))
        {
            // Without plan.json, ReanudarSiPendiente has nothing to launch again.
            File.Delete(_rutas.PlanJson);
        }
        File.Delete(_rutas.ResultadoJson);

        // Con el resultado correcto ya reportado y sin plan, la preparación y los respaldos
        // de las versiones anteriores ya no sirven.
        if (resultado.Estado == EstadoReporte.Aplicada)
        {
            LimpiarTrasAplicar(resultado.Version);
        }

        return estado;
    }

    /// <summary>
    /// Borra la preparación de la versión aplicada y los respaldos de las demás versiones.
    /// </summary>
    private void LimpiarTrasAplicar(string version)
    {
        BorrarCarpeta(_rutas.CarpetaPreparacion(version));

        // Backups sit under the launcher root, one folder per version name.
        var baseRespaldos = Path.Combine(_lanzador.Raiz, "respaldos");
        if (!Directory.Exists(baseRespaldos))
        {
            return;
        }

        foreach (var carpeta in Directory.GetDirectories(baseRespaldos))
        {
            // El respaldo de la versión recién aplicada se conserva.
            if (!string.Equals(Path.GetFileName(carpeta), version, StringComparison.OrdinalIgnoreCase))
            {
                BorrarCarpeta(carpeta);
            }
        }
    }

    private static void BorrarCarpeta(string ruta)
    {
        if (Directory.Exists(ruta))
        {
            Directory.Delete(ruta, recursive: true);
        }
    }

    /// <summary>
    /// Descarga por SHA-256 los archivos de la versión que todavía no están locales; un
    /// archivo ya presente en la preparación se acepta solo si su SHA-256 coincide con el nombre.
    /// </summary>
    private async Task<bool> DescargarPreparacionAsync(string version, IReadOnlyList<string> shas, string credencial, CancellationToken ct)
    {
        var carpeta = _rutas.CarpetaPreparacion(version);
        // CreateDirectory does nothing if the folder already exists, so a later run keeps what was
        // already downloaded.
        Directory.CreateDirectory(carpeta);

        foreach (var sha in shas)
        {
            var destino = Path.Combine(carpeta, sha);
            if (File.Exists(destino))
            {
                // The string comparison is ordinal and case-sensitive, so a hash in a different
                // case counts as a mismatch and the file is downloaded again.
                if (Sha256Archivos.De(destino) == sha)
                {
                    continue;
                }

                _logger.LogWarning("El archivo preparado {Sha} no coincide con su SHA-256; se vuelve a descargar.", sha);
                File.Delete(destino);
            }

            // Downloading into .tmp and moving only on success means a file named by its SHA-256
            // is always complete.
            var tmp = destino + ".tmp";
            ResultadoServidor<ArchivoDescargado> resultado;
            // The stream is closed before the move or delete below. An open handle would block
            // both on Windows.
            await using (var flujo = File.Create(tmp))
            {
                resultado = await _cliente.DescargarArchivoAsync(credencial, sha, flujo, ct);
            }

            if (!resultado.Aceptado)
            {
                // Lo ya descargado se conserva; la siguiente corrida retoma lo que falte.
                File.Delete(tmp);
                _logger.LogWarning("No se pudo descargar {Sha}: {Motivo}", sha, resultado.ErrorRed ?? resultado.Rechazo?.Mensaje ?? "respuesta vacía");
                // Returning false stops at the first failure. Files that are already complete stay
                // for the next run.
                return false;
            }

            File.Move(tmp, destino, overwrite: true);
        }

        return true;
    }

    // -----------------------------------------------------------------------------
    // Reportes
    // -----------------------------------------------------------------------------

    /// <summary>
    /// Envía los reportes guardados en orden: se conservan los que no llegaron
    /// por un corte de red (reintento en el siguiente ciclo) y se descartan los que
    /// dcal rechazó de forma definitiva. Tras el primer corte de red no se intenta
    /// enviar ninguno más.
    /// </summary>
    private async Task<EstadoActualizador> EnviarPendientesAsync(EstadoActualizador estado, string? credencial, CancellationToken ct)
    {
        // With no credential the queue is returned unchanged and not rewritten.
        if (estado.ReportesPendientes.Count == 0 || credencial is null)
        {
            return estado;
        }

        var restantes = new List<ReportePendiente>();
        var sinRed = false;
        foreach (var reporte in estado.ReportesPendientes)
        {
            // After the first network failure, the remaining reports are kept in their original
            // order without trying to send them.
            if (sinRed)
            {
                restantes.Add(reporte);
                continue;
            }

            var resultado = await _cliente.ReportarAsync(credencial, reporte.Version, new SolicitudReporte(reporte.Estado, reporte.Mensaje), ct);
            if (resultado.Aceptado)
            {
                continue;
            }

            if (resultado.Rechazo is not null)
            {
                // Rechazo definitivo: se descarta y se deja rastro.
                _logger.LogWarning("dcal rechazó el reporte {Estado} de {Version}: {Motivo}", reporte.Estado, reporte.Version, resultado.Rechazo.Mensaje);
                // A report dcal rejected is dropped for good and will not be retried.
                continue;
            }

            _logger.LogInformation("No se pudo enviar el reporte {Estado} de {Version} ({Motivo}); queda pendiente.", reporte.Estado, reporte.Version, resultado.ErrorRed);
            sinRed = true;
            restantes.Add(reporte);
        }

        // The state is saved even when every report was sent, so the queue on disk is emptied.
        return Guardar(estado with { ReportesPendientes = restantes });
    }

    /// <summary>
    /// Guarda el estado con el reporte ya en cola (primero en disco) y luego
    /// intenta enviar lo acumulado.
    /// </summary>
    private async Task<EstadoActualizador> EncolarYEnviarAsync(EstadoActualizador estado, string? credencial, string version, EstadoReporte reporte, string? mensaje, CancellationToken ct)
    {
        // The report is written to estado.json before any send is tried, so a crash or network
        // failure does not lose it.
        var guardado = Guardar(estado with
        {
            ReportesPendientes = estado.ReportesPendientes.Concat(new[] { new ReportePendiente(version, reporte, mensaje, _reloj.GetUtcNow()) }).ToList(),
        });
        return await EnviarPendientesAsync(guardado, credencial, ct);
    }

    // -----------------------------------------------------------------------------
    // Estado en disco
    // -----------------------------------------------------------------------------

    private ManifiestoVersion? VerificarInstalado()
    {
        SobreManifiesto? sobreLeido;
        try
        {
            sobreLeido = ArchivoJson.Leer<SobreManifiesto>(_rutas.ManifiestoInstalado);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError(ex, "manifiesto-instalado.json está dañado; el servicio no consulta actualizaciones.");
            return null;
        }

        if (sobreLeido is null)
        {
            _logger.LogError("Falta manifiesto-instalado.json; el servicio no consulta actualizaciones.");
            return null;
        }

        var verificado = _verificador.Verificar(sobreLeido);
        if (verificado.Manifiesto is null)
        {
            _logger.LogError("manifiesto-instalado.json no verifica: {Motivo}", verificado.Error);
            return null;
        }

        return verificado.Manifiesto;
    }

    private EstadoActualizador LeerEstado()
    {
        try
        {
            // A missing file gives the empty state, and a missing list is treated as an empty
            // queue.
            var leido = ArchivoJson.Leer<EstadoActualizador>(_rutas.EstadoJson) ?? EstadoActualizador.Vacio;

            // Un estado.json escrito por una versión anterior puede no traer la lista.
            return leido with { ReportesPendientes = leido.ReportesPendientes ?? Array.Empty<ReportePendiente>() };
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError(ex, "estado.json está dañado; se empieza con un estado vacío.");
            // Starting empty also drops the queued reports and the last attended mark.
            return EstadoActualizador.Vacio;
        }
    }

    private EstadoActualizador Guardar(EstadoActualizador estado)
    {
        ArchivoJson.Escribir(_rutas.EstadoJson, estado);
        return estado;
    }

    /// <summary>
    /// Comprueba que el manifiesto verificado sea de la versión que se ofreció y aplica
    /// las reglas de aceptación contra la versión instalada.
    /// </summary>
    private static string? ValidarDestino(ManifiestoVersion manifiesto, string versionOfrecida, VersionProducto instalada)
    {
        // The version must match the offered one exactly as a string.
        if (manifiesto.Version != versionOfrecida)
        {
            return $"El manifiesto es de la versión {manifiesto.Version}, no de {versionOfrecida}.";
        }
        return ReglasAceptacion.Evaluar(manifiesto, instalada);
    }

}
