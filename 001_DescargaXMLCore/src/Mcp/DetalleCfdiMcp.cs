/*
 * Immutable records that carry one CFDI's full detail for MCP tools: the CFDI, its concepts and
 * their total count, raw XML, taxes, payment links in both directions, related CFDIs and warnings.
 */
namespace DescargaXML.Core.Mcp
{
    /// <summary>
    /// One related CFDI, given by relation type and UUID; the company id may be null.
    /// </summary>
    public sealed record RelacionadoMcp(string TipoRelacion,string Uuid, int? EmpresaVisibleId);
    /// <summary>
    /// ConceptosTotal is a separate field from the Conceptos list.
    /// </summary>
    public sealed record DetalleCfdiMcp(CfdiMcp Cfdi,IReadOnlyList<ConceptoMcp> Conceptos,
        int ConceptosTotal,string Xml,IReadOnlyList<ImpuestoMcp> Impuestos,
        IReadOnlyList<LigaPagoMcp> ComplementosDePago,IReadOnlyList<LigaPagoMcp> DocumentosPagados,
        IReadOnlyList<RelacionadoMcp> Relacionados,IReadOnlyList<string> Avisos);

    /// <summary>
    /// Detalle completo de un CFDI para herramientas MCP.
    /// </summary>
    public sealed record ResultadoDetalleCfdiMcp(int? EmpresaId,DetalleCfdiMcp Detalle);
}
