using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Una línea del cuadro de avance; se actualiza en sitio mientras el paso corre.</summary>
public sealed class FaseEjecucion : ObservableObject
{
    private EstadoFase _estado;

    public FaseEjecucion(string titulo)
    {
        Titulo = titulo;
    }

    public string Titulo { get; }

    /// <summary>
    /// The state starts at EstadoFase's default value, and every change goes through Set so the
    /// bound line refreshes.
    /// </summary>
    public EstadoFase Estado
    {
        get => _estado;
        set => Set(ref _estado, value);
    }
}
