/*
 * Immutable records that carry a related-documents result: the search criteria, notices and
 * matching CFDIs, plus an optional chain whose documents each list their links to other documents.
 */
namespace DescargaXML.Core.Mcp;

public sealed record LigaDocumentoMcp(
    string? UuidOtro, string? EtiquetaOtro, string Direccion, string Origen, string? TipoRelacion,
    int? NumParcialidad, decimal? ImportePagado, string? MonedaDocumento, decimal? SaldoAnterior,
    decimal? SaldoInsoluto, DateTime? FechaPago);

/// <summary>
/// Cfdi is nullable, so a chain entry can carry only its Uuid, level and Descargado flag.
/// </summary>
public sealed record DocumentoCadenaMcp(
    int Nivel, string Uuid, bool Descargado, CfdiRelacionadoMcp? Cfdi,
    IReadOnlyList<LigaDocumentoMcp> Ligas);

public sealed record CadenaRelacionadaMcp(
    CfdiRelacionadoMcp Partida, int TotalDocumentos, RenglonesMcp<DocumentoCadenaMcp> Documentos,
    bool Truncada);

/// <summary>
/// Cadena is nullable, so a result can carry matches without any chain.
/// </summary>
public sealed record DocumentosRelacionadosMcp(
    int EmpresaId, string Rfc,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    bool HayMasCoincidencias,
    IReadOnlyList<CfdiRelacionadoMcp> Coincidencias,
    CadenaRelacionadaMcp? Cadena);
