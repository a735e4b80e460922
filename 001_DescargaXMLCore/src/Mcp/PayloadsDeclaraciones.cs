namespace DescargaXML.Core.Mcp;

/// <summary>Resolucion de diferencias registrada para un mes.</summary>
public sealed record ResolucionIngresosMcp(
    int Mes,
    decimal Diferencia,
    string Estado,
    string? Nota,
    string Usuario,
    DateTime? FechaUtc);

/// <summary>Resumen de ingresos declarados.</summary>
public sealed record IngresosDeclaradosMcp(
    int EmpresaId,
    string Rfc,
    int Ejercicio,
    IReadOnlyList<int> Ejercicios,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<string> ConceptosADisminuir,
    IReadOnlyList<string> ConceptosAdicionales,
    IReadOnlyList<MesIngresosMcp> Meses,
    IReadOnlyList<ResolucionIngresosMcp> Resoluciones);

/// <summary>Estado de cuenta (CxC/CxP) de una empresa en un rango de fechas.</summary>
public sealed record EstadoCuentaMcp(
    int EmpresaId,
    string Rfc,
    DateOnly Desde,
    DateOnly Hasta,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    SeccionEstadoMcp Clientes,
    SeccionEstadoMcp Proveedores,
    SeccionAnticiposMcp AnticiposClientes,
    SeccionAnticiposMcp AnticiposProveedores);
