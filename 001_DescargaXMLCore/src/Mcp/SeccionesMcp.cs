using DescargaXML.Core.Reportes.Anticipos;

namespace DescargaXML.Core.Mcp {
    /// <summary>
    /// Representación ligera de un anticipo para el sobre del MCP: datos del CFDI,
    /// contraparte, importes aplicados, saldo, estado y días transcurridos.
    /// </summary>
    public sealed record AnticipoMcp(
        string Uuid,
        DateTime Fecha,
        string SerieFolio,
        string RfcContraparte,
        string NombreContraparte,
        string Moneda,
        decimal Total,
        int Facturas,
        decimal Egresos,
        decimal Saldo,
        string Estado,
        int Dias);

    /// <summary>Renglón de la hoja de antigüedad de saldos por cliente/proveedor.</summary>
    public sealed record RenglonAntiguedadMcp(
        string RfcContraparte,
        string NombreContraparte,
        string Moneda,
        int Facturas,
        decimal Total,
        decimal Pagado,
        decimal Notas,
        decimal Saldo,
        decimal De0a30,
        decimal De31a60,
        decimal De61a90,
        decimal Mas90);

    /// <summary>
    /// Sección "Anticipos" (AnticiposRpt) para el MCP: totales por moneda
    /// más los renglones de anticipos.
    /// </summary>
    public sealed record SeccionAnticiposMcp(
        IReadOnlyList<TotalAnticipos> Totales,
        RenglonesMcp<AnticipoMcp> Anticipos);
}
