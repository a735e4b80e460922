namespace DescargaXML.Core.Declaraciones;

/// <summary>Una fila de la tabla de regímenes fiscales de la constancia del SAT.</summary>
public sealed record RegimenLeido(string Clave, string Descripcion, DateOnly FechaInicio, DateOnly? FechaFin);
