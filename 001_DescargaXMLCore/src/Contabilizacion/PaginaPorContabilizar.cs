namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una página de CFDIs por contabilizar.
/// <paramref name="Total"/> cuenta todos los que cumplen el filtro; <paramref name="Cfdis"/> es solo
/// la página pedida.
/// </summary>
public sealed record PaginaPorContabilizar(
    int Total,
    IReadOnlyList<CfdiPorContabilizar> Cfdis,
    IReadOnlyList<GeneracionPrevia> YaGenerados,
    PoliticaContabilizacion Politica,
    IReadOnlyList<string> Avisos);
