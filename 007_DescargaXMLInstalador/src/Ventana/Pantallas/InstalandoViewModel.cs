/*
 * Runs the chosen wizard action on a background task and mirrors its progress on screen. Preparar
 * picks a work delegate by _e.Accion and captures the wizard state it needs before the run starts.
 * EjecutarAsync runs that delegate through Task.Run, waits for the UI queue, then copies the
 * results back into the shared EstadoAsistente and marks every phase done. Progress reports reach
 * Aplicar through a ProgresoAsistente built with _ui.EnUi; Aplicar moves the phases, the
 * percentage and the detail list, and records warnings into the shared state. Failures become a
 * message in _e.Error and a false result instead of being rethrown.
 */
using System.Collections.ObjectModel;
using System.IO;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Ejecución de la instalación: fases, avances y detalle desplegable.</summary>
public sealed class InstalandoViewModel : PantallaBase
{
    /// <summary>
    /// Amable swaps this exact sentence for FraseRepararVentana; a message that does not contain it
    /// word for word is left unchanged.
    /// </summary>
    private const string FraseReparar = "Vuelve a correr el instalador y elige Reparar.";
    private const string FraseRepararVentana =
        "Cierra el asistente, ábrelo de nuevo y elige Reparar.";

    private readonly EstadoAsistente _e;
    private readonly ISistema _s;
    private readonly ServiciosEjecucion _x;
    private readonly IServiciosVentana _ui;
    private readonly Action<string> _registrar;
    private bool _verDetalle;
    private bool _enCurso;
    private double _porcentaje;

    public ObservableCollection<string> Detalle { get; } = new();

    public InstalandoViewModel(EstadoAsistente e, ISistema s, ServiciosEjecucion x,
                               IServiciosVentana ui, Action<string> registrar)
    {
        _e = e;
        _s = s;
        _x = x;
        _ui = ui;
        // Every log line goes through e.Ocultar before it reaches the caller's logger, so all
        // logging in this class passes through that filter, including full exception dumps.
        _registrar = t => registrar(e.Ocultar(t));
        // Builds one phase per entry from NavegadorAsistente.Fases for the action. Aplicar indexes
        // this list by the phase number in each report, so reports must use the same ordering.
        Fases = new ObservableCollection<FaseEjecucion>(
            NavegadorAsistente.Fases(e.Accion).Select(t => new FaseEjecucion(t)));
        VerDetalleComando = new Comando(() => VerDetalle = !VerDetalle);
    }

    public override string Titulo => NavegadorAsistente.Titulo(Pantalla.Instalando, _e.Accion);

    public override string Descripcion => _e.Accion == AccionAsistente.Desinstalar
        ? "No cierres esta ventana mientras se desinstala Control Agent."
        : "No cierres esta ventana. Puede tardar varios minutos si hay que activar IIS o instalar .NET.";

    /// <summary>
    /// Fixed at false on this screen, whereas other screens compute it from the user's input.
    /// </summary>
    public override bool PuedeSeguir => false;

    public ObservableCollection<FaseEjecucion> Fases { get; }

    public bool VerDetalle
    {
        get => _verDetalle;
        set
        {
            // The caption is derived from VerDetalle, so it is re-announced only when Set reports
            // an actual change.
            if (Set(ref _verDetalle, value)) Avisar(nameof(TextoVerDetalle));
        }
    }

    public string TextoVerDetalle => VerDetalle ? "Ocultar detalle" : "Ver detalle";

    public Comando VerDetalleComando { get; }

    public bool EnCurso
    {
        get => _enCurso;
        private set => Set(ref _enCurso, value);
    }

    public double Porcentaje
    {
        get => _porcentaje;
        private set => Set(ref _porcentaje, value);
    }

    /// <summary>
    /// Returns true on success and false on any exception; it never rethrows. EnCurso brackets the
    /// whole run and is cleared in the finally block even when the run fails.
    /// </summary>
    public async Task<bool> EjecutarAsync()
    {
        EnCurso = true;
        var progreso = new ProgresoAsistente(this, _ui.EnUi, _registrar);
        try
        {
            DescargaXML.Instalador.Desinstalacion.ResultadoDesinstalacion? conservado = null;
            ResultadoCorreccionLlave? correccion = null;
            // The worker only stores the correction and uninstall results in these locals. They
            // are copied into _e after the await, and only on success.
            var trabajo = Preparar(progreso, r => conservado = r, r => correccion = r);
            ResultadoEjecucion resultado;
            try
            {
                // The delegate returned by Preparar is itself async, so Task.Run unwraps it and
                // this await covers the whole inner operation.
                resultado = await Task.Run(trabajo);
            }
            finally
            {
                // El último avance pudo llegar desde el hilo de trabajo: esperar a que la
                // interfaz lo vacíe antes de ocultar la ventana.
                await VaciarColaUiAsync();
            }
            // A null local means this action did not produce that result, so the previous value in
            // _e is kept.
            if (conservado is not null) _e.ResultadoDesinstalacion = conservado;
            if (correccion is not null) _e.ResultadoCorreccion = correccion;
            _e.Resultado = resultado;
            // On success every phase is forced to Hecha and the bar to 100, because the last
            // report may have left a phase EnCurso below 100%.
            foreach (var f in Fases) f.Estado = EstadoFase.Hecha;
            Porcentaje = 100;
            return true;
        }
        catch (Exception ex) when (ex is ErrorInstalacion or InvalidDataException)
        {
            _e.Error = _e.Ocultar(Amable(ex.Message));
            _registrar("ERROR: " + _e.Error);
            return false;
        }
        catch (Exception ex)
        {
            _e.Error = _e.Ocultar("Error inesperado: " + ex.Message);
            _registrar(ex.ToString());
            return false;
        }
        finally
        {
            EnCurso = false;
        }
    }

    /// <summary>
    /// Handles one progress report. A null phase, or one outside 0..Fases.Count-1, leaves the
    /// phases and the percentage untouched, but the text is still recorded. Example: with 4 phases
    /// and Fase = 2, phases 0 and 1 become Hecha, phase 2 becomes EnCurso and Porcentaje =
    /// Math.Round(100.0*2/4) = 50; later phases keep their state.
    /// </summary>
    public void Aplicar(AvanceInstalacion avance)
    {
        if (avance.Fase is int f && f >= 0 && f < Fases.Count)
        {
            for (var i = 0; i < f; i++) Fases[i].Estado = EstadoFase.Hecha;
            Fases[f].Estado = EstadoFase.EnCurso;
            Porcentaje = Math.Round(100.0 * f / Fases.Count);
        }

        if (avance.Texto is { } texto)
        {
            // The detail list shows warnings with an "AVISO: " prefix, but _e.AvisosEjecucion
            // stores the bare text.
            Detalle.Add(avance.Nivel == NivelAvance.Aviso ? "AVISO: " + texto : texto);
            // Los avisos se recuerdan para que la pantalla final no diga "Listo" cuando hubo fallas.
            if (avance.Nivel == NivelAvance.Aviso) _e.AvisosEjecucion.Add(texto);
        }
    }

    /// <summary>
    /// Plain text replacement, used to turn the advice to rerun the installer into advice that fits
    /// this window.
    /// </summary>
    public static string Amable(string mensaje) => mensaje.Replace(FraseReparar, FraseRepararVentana);

    private static string UrlCorreccion(DescargaXML.Core.Instalacion.ConfiguracionInstalacion config) =>
        config.DireccionAcceso is null
            ? $"http://{Environment.MachineName}:{config.Puerto}/"
            : AccesoDirecto.Url(config.DireccionAcceso, config.Puerto);

    /// <summary>
    /// Posts a completion signal through _ui.EnUi and waits for it to run, so that earlier reports
    /// queued the same way get their turn. The wait is capped at 10 seconds; on timeout it only
    /// logs a warning and returns.
    /// </summary>
    private async Task VaciarColaUiAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the UI
        // callback that calls TrySetResult.
        var listo = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.EnUi(() => listo.TrySetResult());
        if (await Task.WhenAny(listo.Task, Task.Delay(TimeSpan.FromSeconds(10))) != listo.Task)
            _registrar("AVISO: la cola de la interfaz no respondió en 10 s; sigo sin esperarla.");
    }

    private Func<Task<ResultadoEjecucion>> Preparar(IProgress<AvanceInstalacion> p,
                                                    Action<DescargaXML.Instalador.Desinstalacion.ResultadoDesinstalacion> alTerminarDesinstalacion,
                                                    Action<ResultadoCorreccionLlave> alTerminarCorreccion)
    {
        // Each branch reads what it needs from _e now, on the calling thread, and captures it in
        // the closure. The returned delegate later runs on the thread pool against those captured
        // values.
        switch (_e.Accion)
        {
            case AccionAsistente.CorregirLlave:
            {
                // The ! operators require that earlier screens set CorreccionLlave and
                // LlaveCapturada for this action. A missing Reinicio defaults to
                // ReinicioIis.NoHaceFalta.
                var corregir = _e.CorreccionLlave!;
                var llaveOriginal = _e.LlaveCapturada!;
                var reinicioCorregir = _e.Reinicio;
                return async () =>
                {
                    var resultadoCorreccion = await _x.CorreccionLlave.EjecutarAsync(
                        corregir, llaveOriginal, reinicioCorregir ?? ReinicioIis.NoHaceFalta, p);
                    alTerminarCorreccion(resultadoCorreccion);
                    // Apart from the URL, the returned result is fixed; the actual outcome of the
                    // correction travels through alTerminarCorreccion.
                    return new ResultadoEjecucion(UrlCorreccion(corregir.Config), true, null, null);
                };
            }
            case AccionAsistente.Instalar:
            {
                var datos = _e.Datos();
                var reinicio = _e.Reinicio;
                var capturada = _e.LlaveCapturada;
                return async () =>
                {
                    // The key is prepared inside the worker, but LlaveNueva is written to _e
                    // through _ui.EnUi. LlaveMaestraViewModel reads it from there later.
                    var llave = LlaveMaestra.Preparar(_s, capturada);
                    _ui.EnUi(() => _e.LlaveNueva = llave.LlaveNueva);
                    // The message reflects which key is used: the one the user typed, a newly
                    // generated one, or the one the server already had.
                    p.Report(AvanceInstalacion.Info(
                        capturada is not null ? "Uso la llave maestra que escribiste."
                        : llave.EsNueva ? "Generé la llave maestra de Control Agent; la verás al terminar."
                        : "Uso la llave maestra que ya tiene este servidor."));
                    return await _x.Instalacion.InstalarAsync(datos, llave.Protector, reinicio, p);
                };
            }
            case AccionAsistente.Reparar:
            {
                var plan = _e.Reparacion;
                // An initial user is passed only when the repair plan says one is missing, and in
                // that case PasswordInicial must be set.
                var usuario = plan.FaltaUsuarioInicial
                    ? new UsuarioInicial(_e.UsuarioInicial, _e.PasswordInicial!) : null;
                // Repair and update have no result callback; the service's own ResultadoEjecucion
                // is returned directly.
                return () => _x.Instalacion.RepararAsync(plan, usuario, p);
            }
            case AccionAsistente.Actualizar:
            {
                var act = _e.Actualizacion!;
                return () => _x.Actualizacion.EjecutarAsync(act, p);
            }
            case AccionAsistente.Desinstalar:
            {
                var planDes = _e.Desinstalacion!;
                var opciones = new DescargaXML.Instalador.Desinstalacion.OpcionesDesinstalacion(
                    _e.BorrarDatos, _e.CarpetaRespaldo);
                return async () =>
                {
                    var resultado = await _x.Desinstalacion.EjecutarAsync(planDes, opciones, p);
                    alTerminarDesinstalacion(resultado);
                    // Uninstall has no URL. The flag is true only when resultado.Fallas is empty,
                    // and the full result reaches _e through alTerminarDesinstalacion.
                    return new ResultadoEjecucion("", resultado.Fallas.Count == 0, null, null);
                };
            }
            // Any action not listed above is treated as a password reset and needs
            // Restablecimiento and PasswordInicial set. Its URL always uses the machine name and
            // the port from the reset plan.
            default:
            {
                var res = _e.Restablecimiento!;
                var password = _e.PasswordInicial!;
                return async () =>
                {
                    await _x.Restablecimiento.CambiarAsync(res, password, p);
                    return new ResultadoEjecucion(
                        $"http://{Environment.MachineName}:{res.Puerto}/", true, null, null);
                };
            }
        }
    }
}
