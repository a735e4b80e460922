namespace DescargaXML.Core.Reportes;

/// <summary>
/// Subtotals for one document type, with issued and received invoice amounts kept side by side so
/// both fit on one report row.
/// </summary>
public sealed record
SubtotalPorTipo(string Tipo, string Etiqueta, decimal Emitidas, decimal Recibidas);

/// <summary>Importes de un impuesto de un CFDI en MXN.</summary>
public sealed record
ImpuestoResumen(int CfdiId, string? TipoFactor, decimal? Tasa, decimal ImporteMxn, decimal? BaseMxn);

/// <summary>Total de IVA y base agrupados por tasa. Las tasas que no pueden mezclarse (0% frente a exento) llevan claves independientes.</summary>
public sealed record
IvaPorTasa(string Clave, string Etiqueta, decimal IvaEmitidas, decimal IvaRecibidas, decimal BaseEmitidas, decimal BaseRecibidas)
{
    /// <summary>La base del DIOT se detalla únicamente para 0% y exento; en las demás tasas se omite.</summary>
    public bool MuestraBase =>
        Clave is "0" or "exento";
}
