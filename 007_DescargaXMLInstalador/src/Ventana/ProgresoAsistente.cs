using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// De <c>Progreso</c> a la interfaz. Vive fuera del <c>ViewModel</c> a propósito: pasarlo
/// por el <see cref="System.Windows.Threading.Dispatcher"/> dentro del ViewModel
/// impediría probarlo sin una ventana. <paramref name="enUi"/> lleva cada avance al hilo
/// de la interfaz.
/// </summary>
public sealed class ProgresoAsistente : IProgress<AvanceInstalacion>
{
    private readonly Pantallas.InstalandoViewModel _vm;
    private readonly Action<Action> _enUi;
    private readonly Action<string> _registrar;

    public ProgresoAsistente(Pantallas.InstalandoViewModel vm, Action<Action> enUi, Action<string> registrar)
    {
        _vm = vm;
        _enUi = enUi;
        _registrar = registrar;
    }

    /// <summary>
    /// This may run on a worker thread. The log line is written on the calling thread, and only the
    /// screen update goes through _enUi. An advance with no text changes the screen but is not
    /// logged.
    /// </summary>
    public void Report(AvanceInstalacion avance)
    {
        if (avance.Texto is { } registrado)
        {
            // Warnings are marked "AVISO: " so they stand out in the log.
            _registrar(avance.Nivel == NivelAvance.Aviso ? "AVISO: " + registrado : registrado);
        }

        _enUi(() => _vm.Aplicar(avance));
    }
}
