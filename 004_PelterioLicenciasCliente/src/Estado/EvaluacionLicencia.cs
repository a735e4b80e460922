using Pelterio.Licencias.Cliente.Contrato;

namespace Pelterio.Licencias.Cliente.Estado;

/// <summary>Resultado de evaluar la licencia en el arranque.</summary>
public sealed record EvaluacionLicencia(
    EstadoLicencia Estado,
    MotivoLicencia Motivo,
    string Mensaje,
    int? DiasRestantes,
    DatosLicencia? Datos,
    EstadoPersistido NuevoEstadoPersistido);
