using System.ComponentModel;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Lo que el asistente necesita de todas las pantallas, sin conocer cuál está abierta.
/// <c>Titulo</c>/<c>Descripcion</c> van encima de la tarjeta del asistente.
/// </summary>
/// <remarks>Sin WPF: las pruebas dirigen el flujo sin abrir ventana.</remarks>
public interface IPantalla : INotifyPropertyChanged
{
    /// <summary>
    /// These are bound from WPF, so a change must raise PropertyChanged or the view stays stale.
    /// </summary>
    string Titulo { get; }

    /// <summary>
    /// May be null. PantallaBase returns null unless a screen overrides it.
    /// </summary>
    string? Descripcion { get; }

    /// <summary>Texto del botón principal mientras esta pantalla esté al frente.</summary>
    string TextoSiguiente { get; }

    /// <summary>Si el asistente deja avanzar desde esta pantalla.</summary>
    bool PuedeSeguir { get; }

    /// <summary>Validación y cualquier trabajo que debe correr antes de avanzar (el puerto, la prueba de SQL).</summary>
    Task<bool> AlSeguirAsync();

    /// <summary>Datos que esta pantalla registra técnicamente al cerrar — nunca contraseñas, llaves ni cadenas completas.</summary>
    IEnumerable<string> LineasRegistro() => Array.Empty<string>();
}
