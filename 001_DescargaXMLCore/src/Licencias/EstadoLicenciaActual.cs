using Pelterio.Licencias.Cliente.Contrato;
using Pelterio.Licencias.Cliente.Estado;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Foto del estado de la licencia con los rasgos ya resueltos. El resto de la
/// app la consume sin volver a leer el archivo.
/// </summary>
public sealed record EstadoLicenciaActual(
    EstadoLicencia Estado,
    MotivoLicencia Motivo,
    string Mensaje,
    int? DiasRestantes,
    DatosLicencia? Datos,
    bool Activada,
    int EmpresasActivas,
    DateTime? UltimaRenovacionUtc,
    DateTime? UltimoIntentoUtc,
    string? UltimoError)
{
    /// <summary>Error de la última consulta al servidor, si la hubo.</summary>
    public string? UltimoError { get; init; } = UltimoError;
    /// <summary>
    /// True cuando la licencia está en estado bloqueado.
    /// </summary>
    public bool Bloqueada => Estado == EstadoLicencia.Bloqueada;

    /// <summary>
    /// La licencia incluye el módulo de IA (<c>mcp-claude</c>).
    /// </summary>
    public bool IncluyeMcpIa => Datos?.TieneModulo("mcp-claude") == true;
}
