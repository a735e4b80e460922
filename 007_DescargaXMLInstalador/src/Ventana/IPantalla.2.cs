using System.ComponentModel;

namespace DescargaXML.Instalador.Ventana;

/// <summary>Lo que el asistente necesita de una pantalla.</summary>
/// <remarks>Sin WPF: las pruebas dirigen el flujo sin abrir ventana.</remarks>
public interface IPantalla:INotifyPropertyChanged
{
    /// <summary>
    /// These are bound from WPF, so a change must raise PropertyChanged or the view stays stale.
    /// </summary>
    string Titulo{get;}
    string Descripcion{get;}
    string TextoSiguiente{get;}
    /// <summary><c>false</c> mientras un paso de verdad siga activo: no se cierra a media instalación.</summary>
    bool PuedeSeguir{get;}
    /// <summary><c>false</c> si debe quedarse donde está.</summary>
    Task<bool>AlSeguirAsync();
    /// <summary>Avance que el soporte necesita: qué se tocó y qué quedó acordado.</summary>
    IEnumerable<string>LineasRegistro();
}
