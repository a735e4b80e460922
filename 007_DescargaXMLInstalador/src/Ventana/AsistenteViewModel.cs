/*
 * Drives the graphical wizard. It tracks the current screen, caches screen objects made by
 * FabricaPantallas, and keeps the ordered screen sequence from NavegadorAsistente that also fills
 * the side index. Siguiente asks the current screen to validate and hand its input to the shared
 * EstadoAsistente, logs that screen's lines, rebuilds the sequence from the updated state and
 * moves on. Reaching Instalando starts the work at once, then moves to the next screen or to
 * Error. Terminar records CodigoSalida and can raise Cerrar, while IntentarCerrar decides whether
 * the window's X button may close it.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;
using DescargaXML.Instalador.Ventana.Pantallas;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Un elemento del índice lateral: paso terminado, actual o pendiente.
/// </summary>
public sealed class PasoLateral : ObservableObject
{
        private EstadoPaso _estado;

        public PasoLateral(string titulo)
        {
                Titulo = titulo;
        }

        public string Titulo { get; }

        /// <summary>
        /// IrA sets this each time the current screen changes: Hecho before it, Actual for it,
        /// Pendiente after it.
        /// </summary>
        public EstadoPaso Estado
        {
                get => _estado;
                set => Set(ref _estado, value);
        }
}

/// <summary>
/// Puente entre el estado del asistente y la ventana: pantalla actual, índice lateral y botones.
/// </summary>
public sealed partial class AsistenteViewModel : ObservableObject
{
        private readonly EstadoAsistente _e;
        private readonly FabricaPantallas _fabrica;
        private readonly IServiciosVentana _ui;
        private readonly Action<string> _registrar;
        /// <summary>
        /// Screens are kept by kind and reused on return unless listed in SeCreanCadaVez. When the
        /// action changes, every cached screen except Bienvenida is dropped.
        /// </summary>
        private readonly Dictionary<Pantalla, IPantalla> _creadas = new();
        /// <summary>
        /// The action the current sequence was built for. It stays null until a sequence is first
        /// built, so the first ArmarSecuencia drops nothing from the cache.
        /// </summary>
        private AccionAsistente? _accionDeLaSecuencia;
        /// <summary>
        /// Starts as Bienvenida alone, so before any action is chosen the side index shows one
        /// step.
        /// </summary>
        private IReadOnlyList<Pantalla> _secuencia = new[] { Pantalla.Bienvenida };
        private Pantalla _actual;
        private IPantalla? _pantalla;
        private bool _ocupado;

        /// <summary>
        /// Las pantallas que se recrean cada vez que se entra, en vez de reusarse como las demás.
        /// </summary>
        private static readonly Pantalla[] SeCreanCadaVez = new[] { Pantalla.Resumen, Pantalla.Instalando, Pantalla.LlaveMaestra, Pantalla.Listo, Pantalla.Error };

        public AsistenteViewModel(
                EstadoAsistente e,
                FabricaPantallas fabrica,
                IServiciosVentana ui,
                Action<string> registrar,
                string versionTexto,
                string? errorInicial = null,
                Pantalla pantallaInicial = Pantalla.Bienvenida)
        {
                _e = e;
                _fabrica = fabrica;
                _ui = ui;

                // Oculta lo sensible antes de escribir en el registro.
                _registrar = texto => registrar(e.Ocultar(texto));

                VersionTexto = "Versión " + versionTexto;

                // Siguiente is enabled only while nothing is running and the current screen allows
                // it. Exceptions from any of the three commands go to AlFallar.
                SiguienteComando = new Comando(
                        SiguienteAsync,
                        () => !Ocupado && PantallaActual.PuedeSeguir,
                        AlFallar);
                AtrasComando = new Comando(Atras, () => PuedeAtras, AlFallar);
                CancelarComando = new Comando(Cancelar, () => PuedeCancelar, AlFallar);

                _registrar("Asistente gráfico abierto.");

                // Starting on an error jumps straight to Error. Pasos stays empty because IrA does
                // not build the index for Error.
                if (errorInicial != null)
                {
                        _e.Error = errorInicial;
                        _registrar("ERROR: " + errorInicial);
                        IrA(Pantalla.Error);
                        return;
                }

                // Starting on another screen builds the sequence for the current action with all
                // three optional flags false. It also records that action, so a later change of
                // action clears the cached screens.
                if (pantallaInicial != Pantalla.Bienvenida)
                {
                        _secuencia = NavegadorAsistente.Secuencia(_e.Accion, false, false, false);
                        _accionDeLaSecuencia = _e.Accion;
                        IrA(pantallaInicial);
                        return;
                }

                IrA(Pantalla.Bienvenida);
        }

        /// <summary>
        /// El índice lateral con los pasos de la secuencia actual.
        /// </summary>
        public ObservableCollection<PasoLateral> Pasos { get; } = new();

        /// <summary>
        /// Versión mostrada en la ventana.
        /// </summary>
        public string VersionTexto { get; }

        /// <summary>
        /// Pantalla visible: la lógica de ese paso, no su interfaz.
        /// </summary>
        public IPantalla? PantallaActual => _pantalla;

        public Pantalla Actual => _actual;

        /// <summary>
        /// Si la ventana se puede cerrar ahora: no mientras se trabaja ni durante la instalación.
        /// </summary>
        public bool PuedeCerrarVentana()
        {
                // Closing is blocked while busy and on Instalando. It is also blocked on
                // LlaveMaestra or Error while that screen reports it cannot continue; for example,
                // LlaveMaestra with PuedeSeguir false returns false.
                return !Ocupado && _actual != Pantalla.Instalando && !((_actual == Pantalla.LlaveMaestra || _actual == Pantalla.Error) && !PantallaActual.PuedeSeguir);
        }

        /// <summary>
        /// Cierre pedido desde el botón X. Devuelve si se debe dejar cerrar la ventana.
        /// </summary>
        public bool IntentarCerrar()
        {
                // Once an exit code exists, as after Terminar raised Cerrar, the close comes from
                // the wizard itself and is let through.
                if (CodigoSalida != null)
                {
                        return true;
                }

                if (!PuedeCerrarVentana())
                {
                        return false;
                }

                // Uses cerrarVentana: false because the window is already closing from its X
                // button, so Cerrar is not raised.
                if (_actual is Pantalla.LlaveMaestra or Pantalla.Listo or Pantalla.Error)
                {
                        // En estas pantallas no hay a qué volver; cerrar es la salida.
                        Terminar(_actual == Pantalla.Error ? 1 : 0, cerrarVentana: false);
                        return true;
                }

                // On any other screen, leaving needs the user's confirmation.
                if (!_ui.Confirmar("¿Salir del instalador? No se cambió nada en el servidor."))
                {
                        return false;
                }

                _registrar("Asistente cancelado por el usuario.");
                Terminar(0, cerrarVentana: false);
                return true;
        }

        public bool Ocupado
        {
                get => _ocupado;
                private set
                {
                        // The buttons are refreshed only when the value actually changes.
                        if (Set(ref _ocupado, value))
                        {
                                Refrescar();
                        }
                }
        }

        /// <summary>
        /// Cancel is disabled while busy and on the last four screens, where closing is handled by
        /// Siguiente or the X button instead.
        /// </summary>
        public bool PuedeCancelar => !Ocupado && _actual is not Pantalla.Instalando and not Pantalla.LlaveMaestra and not Pantalla.Listo and not Pantalla.Error;

        /// <summary>
        /// Lo que dice el botón Siguiente, según la pantalla activa.
        /// </summary>
        public string TextoSiguiente => PantallaActual.TextoSiguiente;

        /// <summary>
        /// True only on the welcome screen when that screen reports no administrator rights.
        /// </summary>
        private bool SinAdministrador => PantallaActual is BienvenidaViewModel { EsAdministrador: false };

        /// <summary>
        /// Sin permisos de administrador no hubo nada que cancelar: el botón se llama Cerrar.
        /// </summary>
        public string TextoCancelar => SinAdministrador ? "Cerrar" : "Cancelar";

        /// <summary>
        /// Siguiente is hidden on Instalando because the work there starts on its own.
        /// </summary>
        public bool MostrarSiguiente => _actual != Pantalla.Instalando;

        /// <summary>
        /// Código de retorno del asistente: 0 termina bien, 1 con error; null mientras sigue abierto.
        /// </summary>
        public int? CodigoSalida { get; private set; }

        /// <summary>
        /// Pide a la ventana que se cierre.
        /// </summary>
        public event Action? Cerrar;

        public Comando SiguienteComando { get; }
        public Comando AtrasComando { get; }
        public Comando CancelarComando { get; }

        /// <summary>
        /// The full exception text goes to the log, and the Error screen shows only the message.
        /// </summary>
        private void AlFallar(Exception ex)
        {
                _registrar(ex.ToString());
                IrAError("Error inesperado: " + ex.Message);
        }

        private async Task SiguienteAsync()
        {
                // If the current screen is Instalando, it runs first. A failure goes to Error
                // without calling AlSeguirAsync.
                if (PantallaActual is InstalandoViewModel instalando && !await instalando.EjecutarAsync())
                {
                        IrA(Pantalla.Error);
                        return;
                }

                // La pantalla valida y entrega lo capturado al estado antes de avanzar.
                Ocupado = true;
                try
                {
                        // When the screen returns false, the user stays on that screen. The
                        // finally block clears Ocupado even when an exception is thrown, and that
                        // exception then reaches AlFallar.
                        if (!await PantallaActual!.AlSeguirAsync())
                        {
                                return;
                        }
                }
                finally
                {
                        Ocupado = false;
                }

                // The screen's lines are logged only after it has accepted its input.
                foreach (var linea in PantallaActual.LineasRegistro())
                {
                        _registrar(linea);
                }

                // Desinstalar desde la Bienvenida abre la ventana de desinstalación de ese sitio, que corre desde su copia.
                if (_actual == Pantalla.Bienvenida && _e.Accion == AccionAsistente.Desinstalar && _e.SitioADesinstalar is { } sitio)
                {
                        _ui.AbrirDesinstalacion(sitio);
                        Terminar(0);
                        return;
                }

                // The sequence is rebuilt after the screen has written its choices to the state,
                // because those choices decide which screens come next.
                ArmarSecuencia();

                // Sin pantalla siguiente (Listo, Error) el botón cierra el asistente.
                if (NavegadorAsistente.Siguiente(_secuencia, _actual) is not { } siguiente)
                {
                        // The exit code is 1 when leaving from Error and 0 otherwise.
                        Terminar(_actual == Pantalla.Error ? 1 : 0);
                        return;
                }

                IrA(siguiente);
                // IrA runs first so that the Instalando screen is visible while the work runs.
                if (siguiente == Pantalla.Instalando)
                {
                        await EjecutarAsync();
                }
        }

        /// <summary>
        /// Atrás solo mientras no se trabaja y la pantalla tiene una anterior en la secuencia.
        /// </summary>
        public bool PuedeAtras => !Ocupado && NavegadorAsistente.Anterior(_secuencia, _actual) is not null;

        /// <summary>
        /// The cast holds because this is called only right after IrA(Pantalla.Instalando). After a
        /// successful run the sequence is rebuilt again, since creandoBase depends on the result.
        /// When no screen follows Instalando, the wizard goes to Listo.
        /// </summary>
        private async Task EjecutarAsync()
        {
                var instalando = (InstalandoViewModel)PantallaActual!;
                if (!await instalando.EjecutarAsync())
                {
                        IrA(Pantalla.Error);
                        return;
                }

                ArmarSecuencia();
                IrA(NavegadorAsistente.Siguiente(_secuencia, Pantalla.Instalando) ?? Pantalla.Listo);
        }

        private void Atras()
        {
                if (NavegadorAsistente.Anterior(_secuencia, _actual) is { } anterior)
                {
                        IrA(anterior);
                }
        }

        private void Cancelar()
        {
                // Without administrator rights there was nothing to cancel, so the wizard closes
                // without asking.
                if (!SinAdministrador && !_ui.Confirmar("¿Salir del instalador? No se cambió nada en el servidor."))
                {
                        return;
                }

                _registrar("Asistente cancelado por el usuario.");
                Terminar(0);
        }

        /// <summary>
        /// Records the exit code and logs it. It raises Cerrar only when the window is not already
        /// closing.
        /// </summary>
        private void Terminar(int codigo, bool cerrarVentana = true)
        {
                CodigoSalida = codigo;
                _registrar($"Asistente cerrado (código {codigo}).");
                if (cerrarVentana)
                {
                        Cerrar?.Invoke();
                }
        }

        private void IrAError(string mensaje)
        {
                // Sensitive text is hidden here as well because the message is stored in the state
                // for the Error screen, and the log wrapper only covers the log.
                mensaje = _e.Ocultar(mensaje);
                _e.Error = mensaje;
                _registrar("ERROR: " + mensaje);
                IrA(Pantalla.Error);
        }

        private void ArmarSecuencia()
        {
                // The cache is cleared only when an earlier action exists and differs from the
                // current one.
                if (_accionDeLaSecuencia is { } previa && previa != _e.Accion)
                {
                        // Si cambió la acción, se recrea todo lo que depende de ella; `Bienvenida` no.
                        foreach (var pantalla in _creadas.Keys.Where(p => p != Pantalla.Bienvenida).ToList())
                        {
                                _ = _creadas.Remove(pantalla);
                        }
                }

                _accionDeLaSecuencia = _e.Accion;

                // True only for Instalar when a new key was captured, or when there is no result
                // yet and no key exists. For example, Instalar with LlaveNueva null, Resultado
                // null and LlaveExiste false gives true.
                var creandoBase = _e.Accion == AccionAsistente.Instalar && (_e.LlaveNueva != null || (_e.Resultado == null && !_e.LlaveExiste));

                _secuencia = NavegadorAsistente.Secuencia(_e.Accion, _e.Reparacion?.FaltaUsuarioInicial == true, creandoBase, _e.PideLlave);

                // The index is rebuilt from scratch, so each step keeps its default Estado until
                // the following IrA sets it.
                Pasos.Clear();
                foreach (var p in _secuencia)
                {
                        Pasos.Add(new PasoLateral(NavegadorAsistente.Titulo(p, _e.Accion)));
                }
        }

        private void IrA(Pantalla pantalla)
        {
                if (_pantalla != null)
                {
                        _pantalla.PropertyChanged -= AlCambiarPantalla;
                }

                // Screens in SeCreanCadaVez are always created anew, and the others come from the
                // cache or are created the first time. The old screen is unsubscribed first, so
                // its changes no longer refresh these buttons.
                if (SeCreanCadaVez.Contains(pantalla) || !_creadas.TryGetValue(pantalla, out var futura))
                {
                        futura = _fabrica.Crear(pantalla);
                        _creadas[pantalla] = futura;
                }

                _actual = pantalla;
                _pantalla = futura;
                _pantalla.PropertyChanged += AlCambiarPantalla;

                // Pasos is empty only before a sequence has been built. Error is excluded so that
                // a wizard which starts on an error shows no index.
                if (Pasos.Count == 0 && pantalla != Pantalla.Error)
                {
                        ArmarPasosIniciales();
                }

                // With sequence [A, B, C, D], moving to C gives index 2: A and B become Hecho, C
                // becomes Actual and D becomes Pendiente. A screen outside the sequence gives -1
                // and leaves every state unchanged.
                var indice = IndiceEnSecuencia(pantalla);
                for (var i = 0; i < Pasos.Count; i++)
                {
                        Pasos[i].Estado = indice < 0
                                ? Pasos[i].Estado
                                : i < indice
                                        ? EstadoPaso.Hecho
                                        : i == indice ? EstadoPaso.Actual : EstadoPaso.Pendiente;
                }

                Avisar(nameof(PantallaActual));
                Avisar(nameof(Actual));
                Avisar(nameof(TextoSiguiente));
                Avisar(nameof(TextoCancelar));
                Avisar(nameof(MostrarSiguiente));
                Refrescar();
        }

        private void ArmarPasosIniciales()
        {
                foreach (var p in _secuencia)
                {
                        Pasos.Add(new PasoLateral(NavegadorAsistente.Titulo(p, _e.Accion)));
                }
        }

        /// <summary>
        /// Linear search that returns the first match, or -1 when the screen is not in the
        /// sequence.
        /// </summary>
        private int IndiceEnSecuencia(Pantalla p)
        {
                for (var i = 0; i < _secuencia.Count; i++)
                {
                        if (_secuencia[i] == p)
                        {
                                return i;
                        }
                }

                return -1;
        }

        /// <summary>
        /// Any property change on the current screen updates the Siguiente text and re-evaluates
        /// whether it is enabled.
        /// </summary>
        private void AlCambiarPantalla(object? sender, PropertyChangedEventArgs e)
        {
                Avisar(nameof(TextoSiguiente));
                SiguienteComando.Refrescar();
        }

        private void Refrescar()
        {
                Avisar(nameof(PuedeAtras));
                Avisar(nameof(PuedeCancelar));
                SiguienteComando?.Refrescar();
                AtrasComando?.Refrescar();
                CancelarComando?.Refrescar();
        }
}
