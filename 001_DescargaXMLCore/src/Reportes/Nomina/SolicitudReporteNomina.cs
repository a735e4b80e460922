namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>
/// Alcance de un reporte analitico de nomina.
/// </summary>
public sealed record SolicitudReporteNomina(
    int EmpresaId,
    DateTime FechaInicio,
    DateTime FechaFin,
    string? TipoNomina = null,
    string? RfcEmpleado = null);
