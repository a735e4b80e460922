using Pelterio.Licencias.Cliente.Contrato;

namespace Pelterio.Licencias.Cliente.Estado;

/// <summary>
/// Estado que el cliente guarda entre ejecuciones.
/// </summary>
/// <param name="InicioGraciaUtc">Último inicio de gracia (para auditar rearranques por tiempo de pared).</param>
/// <param name="ReferenciaFirmadaUtc"><c>FechaVerificacionUtc</c> del último heartbeat firmado válido recibido.</param>
/// <param name="FuncionamientoDesdeReferencia">
/// Tiempo real activo acumulado desde <c>ReferenciaFirmadaUtc</c>, medido con
/// reloj monótono. Es el canal único por el que avanzan los plazos offline.
/// </param>
/// <param name="RechazoServidor">Última negativa recibida del servidor — decisiva aunque la gracia siga activa por reloj.</param>
public sealed record EstadoPersistido(
    DateTimeOffset? InicioGraciaUtc,
    DateTimeOffset? ReferenciaFirmadaUtc,
    TimeSpan FuncionamientoDesdeReferencia,
    MotivoLicencia? RechazoServidor = null);
