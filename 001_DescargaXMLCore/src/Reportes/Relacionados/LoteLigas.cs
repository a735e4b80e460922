namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Lote de un paso de expansión: las ligas crudas y los CFDIs de sus
/// relacionados. Es lo que produce y consume la consulta por lotes; la
/// separación en dos sets permite escribir inmutable la liga hacia el otro
/// lado mientras la consulta aún mira las originales.
/// </summary>
public sealed record LoteLigas(
    IReadOnlyList<LigaCruda> Ligas,
    IReadOnlyList<DatosCfdiCadena> Cfdis);
