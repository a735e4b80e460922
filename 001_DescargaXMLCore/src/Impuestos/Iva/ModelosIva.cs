#nullable enable
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

// ============================================================================
// Salidas del motor. Ninguna está persistida: el motor corre sobre la marcha.
// ============================================================================

/// <summary>
/// Resultado completo de una determinación con uno de los dos métodos.
/// Es la única salida del motor y la que consumen reportes, PDF, Mantra y Dashboard. Por ser
/// un solo tipo, la presentación no puede mezclar cifras de un método y del otro: cuando la
/// proporcionalidad no aplica, <see cref="Factor"/> es 1, <see cref="AcreditableProporcional"/>
/// vale 0 y <see cref="NoAcreditable"/> queda en 0 para todo el IVA no directo.
/// </summary>
public sealed record ResultadoDeterminacion
{
    /// <summary>Ejercicio del periodo.</summary>
    public required int Anio { get; init; }

    /// <summary>Mes calendario del periodo, 1 a 12.</summary>
    public required int Mes { get; init; }

    /// <summary>Método aplicado.</summary>
    public required MetodoIva Metodo { get; init; }

    /// <summary>
    /// Factor de proporcionalidad que se aplicó (cifra 139). 1 cuando se acreditó el 16 %
    /// completo, por tope o por no proporcionalidad.
    /// </summary>
    public decimal Factor { get; init; }

    /// <summary>Factor sobre valores de actividades gravadas, numerador; 0 si no aplica.</summary>
    public decimal FactorNumerador { get; init; }

    /// <summary>Factor total de valores, denominador; 0 si no aplica.</summary>
    public decimal FactorDenominador { get; init; }

    /// <summary>IVA trasladado a la tasa del 16 % del periodo (cifra 232).</summary>
    public decimal Trasladado16 { get; init; }

    /// <summary>IVA trasladado a la tasa del 8 % del periodo (cifra 233).</summary>
    public decimal Trasladado8 { get; init; }

    /// <summary>IVA trasladado a otras tasas del periodo (cifra 234).</summary>
    public decimal TrasladadoOtras { get; init; }

    /// <summary>Total del IVA trasladado, cifra 190.</summary>
    public decimal Trasladado { get; init; }

    /// <summary>IVA retenido al contribuyente, cifra 191.</summary>
    public decimal RetenidoAlContribuyente { get; init; }

    /// <summary>IVA acreditable del periodo por uso frente al 100 %, cifra 245.</summary>
    public decimal AcreditableDirecto { get; init; }

    /// <summary>IVA proporcionalmente acreditable, cifra 246.</summary>
    public decimal AcreditableProporcional { get; init; }

    /// <summary>IVA no acreditable del periodo, cifra 244.</summary>
    public decimal NoAcreditable { get; init; }

    /// <summary>Remanente anterior excedente a terceros que llega al periodo, cifra 247.</summary>
    public decimal DiferidoQueLlega { get; init; }

    /// <summary>Remanente excedente a terceros que sale al periodo siguiente, cifra 248.</summary>
    public decimal DiferidoQueSale { get; init; }

    /// <summary>IVA retenido efectuado al proveedor, cifra 192.</summary>
    public decimal RetencionesEfectuadas { get; init; }

    /// <summary>
    /// Acreditable del periodo y del diferido que llega. En el método
    /// definitivo no incluye el proporcionalmente acreditable, que pertenece al método
    /// normal del cálculo.
    /// </summary>
    public decimal AcreditableTotal { get; init; }

    /// <summary>
    /// Saldo del periodo antes de compensar el saldo a favor. Positivo si se debe, negativo
    /// si sale saldo a favor.
    /// </summary>
    public decimal AntesDeSaldo { get; init; }

    /// <summary>Saldo a favor disponible al aplicar, cifra 224.</summary>
    public decimal SaldoAFavorDisponible { get; init; }

    /// <summary>Importe de saldo a favor compensado en el periodo, cifra 218.</summary>
    public decimal SaldoAFavorAplicado { get; init; }

    /// <summary>
    /// Resultado final del periodo, cifra 208: impuesto a cargo si es positivo, saldo a
    /// favor si es negativo. No es el total a pagar; para eso están
    /// <see cref="TotalAPagar"/> y <see cref="SaldoRemanente"/>.
    /// </summary>
    public decimal Resultado { get; init; }

    /// <summary>
    /// Saldo a favor que permanece, cifras 210 y 225, sea de periodo o definitivo.
    /// Nunca es negativo.
    /// </summary>
    public decimal SaldoRemanente { get; init; }

    /// <summary>
    /// Total a pagar del periodo: impuesto a cargo más retenciones efectuadas.
    /// Sí incluye las retenciones, a diferencia de
    /// <see cref="ResultadoDeterminacion.Resultado"/>. Es el monto que el pagador lleva al
    /// banco y el que valida GAF801 contra PAGO10.
    /// </summary>
    public decimal TotalAPagar =>
        (Resultado > 0 ? Resultado : 0m) + RetencionesEfectuadas;

    /// <summary>Renglones calculados que sustentan la determinación.</summary>
    public IReadOnlyList<RenglonCalculado> Renglones { get; init; } = Array.Empty<RenglonCalculado>();

    /// <summary>Advertencias de limitación o de uso de un dato no persistido.</summary>
    public IReadOnlyList<AvisoIva> Avisos { get; init; } = Array.Empty<AvisoIva>();
}

/// <summary>
/// Un CFDI del periodo más los datos del formato que el motor necesita de él. Las cifras
/// provienen del propio comprobante y del complemento de pagos, no del renglón capturado a
/// mano.
/// </summary>
/// <param name="Renglon">Renglón de IVA ya conformado.</param>
/// <param name="UsoCfdi">Uso de CFDI del comprobante, campo UsoCFDI=; "" si no figura.</param>
/// <param name="Cancelado">Verdadero si el comprobante fue cancelado.</param>
/// <param name="FechaCancelacion">Fecha UTC de la cancelación; null si no fue cancelado.</param>
/// <param name="Ieps">Importe total de IEPS del comprobante.</param>
/// <param name="IsrRetenido">Importe total de ISR retenido.</param>
public sealed record RenglonIvaCfdi(
    RenglonIva Renglon,
    string UsoCfdi,
    bool Cancelado = false,
    DateTime? FechaCancelacion = null,
    decimal Ieps = 0,
    decimal IsrRetenido = 0);
