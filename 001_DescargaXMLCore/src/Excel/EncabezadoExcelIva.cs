namespace DescargaXML.Core.Excel;

/// <summary>
/// Encabezado del reporte IVA.
/// </summary>
public sealed record EncabezadoExcelIva(
    string RazonSocial,
    string Rfc,
    int Anio,
    int Mes,
    string Estado,
    DateTime Generado);
