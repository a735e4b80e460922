namespace DescargaXML.Core.Contabilizacion;

/// <summary>Un impuesto local trasladado de un CFDI.</summary>
public sealed record ImpuestoLocalTrasladado(string Nombre, decimal Importe);
