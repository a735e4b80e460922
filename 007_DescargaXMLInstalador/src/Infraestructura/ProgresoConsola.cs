using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Progreso para la terminal: cada avance reportado se pasa a la interfaz
/// <see cref="IConsola"/>, como aviso o como texto normal según su nivel.
/// </summary>
public sealed class ProgresoConsola : IProgress<AvanceInstalacion>
{
    private readonly IConsola _consola;

    public ProgresoConsola(IConsola consola) => _consola = consola;

    public void Report(AvanceInstalacion avance)
    {
        // An advance without text is dropped; any level other than Aviso is written as normal
        // text.
        if (avance.Texto is null) return;
        if (avance.Nivel == NivelAvance.Aviso) _consola.Aviso(avance.Texto);
        else _consola.Escribir(avance.Texto);
    }
}
