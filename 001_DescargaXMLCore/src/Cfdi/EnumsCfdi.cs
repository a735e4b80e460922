namespace DescargaXML.Core.Cfdi;

/// <summary>De dónde salió un importe: del comprobante o del pago</summary>
public enum OrigenImpuesto
{
    /// <summary>
    /// Pago is 1 here but 0 in OrigenRelacion; casting between the two enums mixes them up.
    /// </summary>
    Comprobante = 0,
    Pago = 1
}

/// <summary>Cuál es la otra cara de la relación entre dos comprobantes: se paga con uno o es relación directa</summary>
public enum OrigenRelacion
{
    Pago = 0,
    Relacionado = 1,
    /// <summary>Liga de la cadena armada del otro lado, sin fila propia.</summary>
    Implicita = 2
}

/// <summary>El tipo de impuesto del que se habla</summary>
public enum TipoImpuesto
{
    Traslado = 0,
    Retencion = 1
}

/// <summary>Clase de concepto del pedimento</summary>
public enum ClaseConceptoPedimento
{
    Iva = 0,
    IvaPrev = 1
}
