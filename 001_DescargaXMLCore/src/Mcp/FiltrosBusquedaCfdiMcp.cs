using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Los mismos filtros del buscador <c>/cfdis</c> (menos la paginación y el orden, que el MCP fija). El
/// asistente aplica exactamente lo que el usuario ve en ese buscador.
/// </summary>
public sealed record FiltrosBusquedaCfdiMcp(
    int EmpresaId,
    DateOnly? Desde,
    DateOnly? Hasta,
    SentidoFiltro Sentido,
    string Tipo,
    string Contraparte,
    EstatusCfdiFiltro Estatus,
    string Texto,
    IReadOnlyList<string>? Usos = null,
    decimal? MontoMinimo = null,
    decimal? MontoMaximo = null
);
