using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Total counts every visible item before the cut, so it can exceed Avisos.Count.
/// </summary>
public sealed record Campana(int Total, IReadOnlyList<AvisoCampana> Avisos)
{
    // Las instalaciones van SEPARADAS: jamás se mezclan en la cuenta ni en
    // `Avisos` — son reinstalaciones, MAESTROS no «pendientes».
    public IReadOnlyList<AvisoInstalacion> Instalacion { get; init; } = Array.Empty<AvisoInstalacion>();
}
