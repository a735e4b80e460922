namespace DescargaXML.Core.Infonavit;

/// Un tramo del cálculo: el intervalo entre dos puntos de corte, qué avisos rigen en él,
/// las fórmulas aplicadas (texto auditable para el PDF) y el importe.
public sealed record TramoCalculo(
    DateOnly Inicio,
    DateOnly Fin,              // exclusivo
    string Folio,              // "" si no hay aviso vigente (TIPO-1) o si está vacío
    string TipoDescuento,      // P | C | V | ""
    decimal? Valor,
    decimal Dias,
    string Formula,            // texto para el cálculo del .xlsx + PDF
    decimal Importe
);

/// Resultado completo del cálculo: monto bruto a cobrar, desglose por tramo y la causa
/// si no se pudo calcular (suspensión total, registro inválido, etc.).
/// <para>
/// Caso borde (empresa todo suspendido): si el bimestre tiene al menos un tramo cubierto
/// pero todos los avisos vigentes son TIPO-3, <see cref="Esperado"/> es 0, los tramos
/// traen el detalle y <see cref="NoCalculable"/> queda NULL con <see cref="TodoSuspendido"/>
/// en true. Eso le permite al cliente ver el motivo en el PDF y pagar $0 si quiere
/// (el pago se difiere y la consulta vuelve a escanear).
/// </para>
public sealed record ResultadoCredito(
    decimal Esperado,
    IReadOnlyList<TramoCalculo> Tramos,
    MotivoNoCalculable? NoCalculable,
    bool TodoSuspendido        // caso "empresa todo suspendido" (no es error)
);
