using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Lo común de las pantallas: sin descripción, botón "Siguiente" y siempre se puede seguir,
/// salvo que la pantalla diga otra cosa.
/// </summary>
public abstract class PantallaBase : ObservableObject, IPantalla
{
    public abstract string Titulo { get; }

    public virtual string? Descripcion => null;

    public virtual string TextoSiguiente => "Siguiente";

    public virtual bool PuedeSeguir => true;

    public virtual Task<bool> AlSeguirAsync() => Task.FromResult(true);

    public virtual IEnumerable<string> LineasRegistro() => Array.Empty<string>();

    /// <summary>Avisa el cambio de una propiedad y, con él, el de <see cref="PuedeSeguir"/>.</summary>
    protected void Cambio(string nombre)
    {
        Avisar(nombre);
        Avisar(nameof(PuedeSeguir));
    }
}
