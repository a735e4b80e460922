using System.Windows.Input;

namespace DescargaXML.Instalador.Ventana.Base;

// Un clic, una acción. Mientras la acción corre no puede volver a dispararse.
public sealed class Comando : ICommand
{
    private readonly Func<Task> _accion;
    private readonly Func<bool> _puede;
    private bool _ocupado;

    public Comando(Action accion, Func<bool>? puede = null, Action<Exception>? alFallar = null)
        : this(() => { accion(); return Task.CompletedTask; }, puede, alFallar) { }

    public Comando(Func<Task> accion, Func<bool>? puede = null, Action<Exception>? alFallar = null)
    {
        _accion = accion;
        _puede = puede ?? (() => true);
        AlFallar = alFallar;
    }

    // Lo que pasa cuando la acción falla.
    public Action<Exception>? AlFallar { get; set; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parametro) => !_ocupado && _puede();

    /// <summary>
    /// ICommand.Execute returns void, so every exception is caught here; one escaping an async void
    /// method would go unobserved by the caller. Cancellation is silent, and a failing AlFallar is
    /// ignored.
    /// </summary>
    public async void Execute(object? parametro)
    {
        try { await EjecutarAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { try { AlFallar?.Invoke(ex); } catch { } }
    }

    public async Task EjecutarAsync()
    {
        // EjecutarAsync can also be called directly, so it repeats the check. _ocupado blocks a
        // second run while one is pending.
        if (!CanExecute(null)) return;
        _ocupado = true;
        try
        {
            // Raised after _ocupado is set so bound buttons disable during the action.
            Refrescar();
            await _accion();
        }
        finally
        {
            _ocupado = false;
            // El finally corre aunque la acción haya lanzado: un fallo del
            // Refrescar final no debe tapar el de la acción.
            try { Refrescar(); } catch { }
        }
    }

    public void Refrescar() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
