using Pelterio.Actualizaciones.Cliente.Http;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>
/// Reporte guardado mientras el servidor no lo recibía.
/// </summary>
public sealed record ReportePendiente(string Version, EstadoReporte Estado, string Mensaje, DateTimeOffset CreadoUtc);
