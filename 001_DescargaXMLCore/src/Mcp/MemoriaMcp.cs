/*
 * Immutable positional records bundle stored documents, opinion results and the latest request's
 * state as plain values, with no logic of their own.
 */
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Mcp;

public sealed record ConstanciaMcp(
    IReadOnlyList<RegimenMcp> Regimenes,
    IReadOnlyList<ObligacionMcp> Obligaciones,
    bool EsLaMasReciente);

public sealed record OpinionMcp(
    InstitucionOpinion Institucion,
    SentidoOpinion Sentido,
    string? ValorSat,
    string? Folio,
    OrigenLote Origen);

/// <summary>
/// The type parameter lets one record pair any payload with the same storage metadata and PDF.
/// </summary>
public sealed record DocumentoGuardadoMcp<T>(
    int Id,
    DateTime DescargadaUtc,
    int Anio,
    int Mes,
    int TamanoBytes,
    T Datos,
    DescargaPdf Pdf);

/// <summary>
/// The record does not tie the visibility flag to whether a document is present.
/// </summary>
public sealed record BusquedaDocumentoMcp<T>(
    bool EmpresaVisible,
    DocumentoGuardadoMcp<T>? Documento);

public sealed record UltimaPeticionMcp(
    int IntentoId,
    DateTime CreadoUtc,
    int? UsuarioId,
    string? Usuario,
    string Estado,
    string? Mensaje,
    DateTime? TerminadoUtc,
    int? DocumentoId);
