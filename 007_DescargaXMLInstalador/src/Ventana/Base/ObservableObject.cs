using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DescargaXML.Instalador.Ventana.Base;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // Devuelve true si el valor cambió y se avisó; false si ya era igual.
    protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? nombre = null)
    {
        // Default equality: assigning an equal value raises no PropertyChanged. Callers use the
        // false result to skip their follow-up work.
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        Avisar(nombre);
        return true;
    }

    protected void Avisar([CallerMemberName] string? nombre = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
}
