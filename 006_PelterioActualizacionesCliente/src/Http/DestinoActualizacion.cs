using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Http;

/// <summary>
/// Versión destino de una actualización, con su tipo y si se instala de forma automática o inmediata.
/// </summary>
public sealed record DestinoActualizacion(
    string Version,
    TipoVersion Tipo,
    bool Automatica,
    bool Inmediata);
