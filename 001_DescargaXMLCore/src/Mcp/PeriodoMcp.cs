namespace DescargaXML.Core.Mcp;

/// <summary>Periodo ya resuelto en fechas concretas.</summary>
public sealed record PeriodoMcp(int Anio, int? Mes, DateOnly Desde, DateOnly Hasta);
