/*
 * Shapes the line items, taxes and payment links of a CFDI as flat records for MCP output.
 * ConceptoMcp.Desde builds a concept record from a domain CfdiConcepto, while ImpuestoMcp and
 * LigaPagoMcp are filled field by field by their callers. Nullable fields carry values that a
 * given CFDI may leave out, such as discounts, withheld VAT or the payment date.
 */
using DescargaXML.Core.Dominio;
using System.Text.Json;
namespace DescargaXML.Core.Mcp;

/// <summary>
/// Conceptos del cfdi.
/// </summary>
public sealed record ConceptoMcp(int Numero, string? ClaveProdServ, string? Descripcion, decimal Cantidad, string? ClaveUnidad, decimal ValorUnitario, decimal Importe, decimal? Descuento, decimal? IvaTrasladado, decimal? IvaRetenido)
{
    /// <summary>
    /// Desde.
    /// </summary>
    public static ConceptoMcp Desde(CfdiConcepto c)
    {
        // Maps each field by name, renaming only NumConcepto to Numero; c must not be null, since
        // every argument reads a member of it.
        return new ConceptoMcp
        (
            Numero: c.NumConcepto,
            ClaveProdServ: c.ClaveProdServ,
            Descripcion: c.Descripcion,
            Cantidad: c.Cantidad,
            ClaveUnidad: c.ClaveUnidad,
            ValorUnitario: c.ValorUnitario,
            Importe: c.Importe,
            Descuento: c.Descuento,
            IvaTrasladado: c.IvaTrasladado,
            IvaRetenido: c.IvaRetenido
        );
    }
}

/// <summary>
/// Impuestos.
/// </summary>
public sealed record ImpuestoMcp(string Tipo, string Impuesto, string? TipoFactor, decimal? TasaOCuota, decimal? Base, decimal Importe, decimal? ImporteMxn);

/// <summary>
/// Ligas de pago del cfdi.
/// </summary>
public sealed record LigaPagoMcp(string? Uuid, DateTime? FechaPago, decimal? MontoAplicado, string? Moneda, int? NumParcialidad, decimal? SaldoAnterior, decimal? SaldoInsoluto);
