/*
 * Positional records hold an IEPS review: ConceptoRevision describes a concept with its
 * ImpuestoConceptoRevision list, ConceptoRevisado puts the CFDI's IEPS and IVA beside expected
 * values, and ResultadoCalculoRevisionIeps gathers these reviewed concepts.
 */
namespace DescargaXML.Core.Reportes.Ieps;

public sealed record ImpuestoConceptoRevision(
    string? Tipo,
    string? Impuesto,
    string? TipoFactor,
    decimal? TasaOCuota,
    decimal? Base,
    decimal? Importe);

public sealed record ConceptoRevision(
    int NumConcepto,
    string? ClaveProdServ,
    string? Descripcion,
    decimal Importe,
    decimal? Descuento,
    IReadOnlyList<ImpuestoConceptoRevision> Impuestos);

/// <summary>
/// IepsCfdi is not nullable but IepsEsperado is, so a concept can have a stated IEPS with no
/// expected figure.
/// </summary>
public sealed record ConceptoRevisado(
    int NumConcepto,
    string? ClaveProdServ,
    string? Descripcion,
    decimal Importe,
    decimal? BaseIeps,
    string? FactorIeps,
    string? TasaOCuotaIeps,
    decimal IepsCfdi,
    decimal? IepsEsperado,
    decimal? BaseIva,
    decimal? TasaIva,
    decimal? IvaCfdi,
    decimal? IvaEsperado,
    EstadoRevisionIeps Estado);

/// <summary>
/// Estado uses the same EstadoRevisionIeps type as each concept's Estado, and DiferenciaIvaMxn may
/// be null.
/// </summary>
public sealed record ResultadoCalculoRevisionIeps(
    EstadoRevisionIeps Estado,
    IReadOnlyList<ConceptoRevisado> Conceptos,
    decimal? DiferenciaIvaMxn);
