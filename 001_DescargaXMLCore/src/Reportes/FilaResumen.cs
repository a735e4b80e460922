namespace DescargaXML.Core.Reportes;

/// <summary>Fila del resumen de CFDIs con la que se arman los estados financieros.</summary>
public sealed record FilaResumen(int Id, string Tipo, bool Emitida, bool Recibida, decimal Total,
    string? Moneda, decimal? TipoCambio, Dominio.EstadoCfdi Estado, bool EsCancelado,
    bool SinAdd = false,
    decimal Subtotal = 0m, decimal? PagoSubtotalMxn = null);
