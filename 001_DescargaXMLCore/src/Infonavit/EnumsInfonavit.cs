namespace DescargaXML.Core.Infonavit;

/// <summary>Cómo quedó la revisión de la amortización de un crédito</summary>
public enum EstatusAmortizacion
{
    Cuadra = 1,
    Diferencia = 2,
    DescuentoSuspendido = 3,
    RetencionSinDescuento = 4,
    SinAviso = 5,
    SinAvisoPrevio = 6,
    SinValorUmi = 7,
    RequiereOtorgamiento = 8,
    SinSbc = 9,
    AvisoIncompleto = 10,
    ReembolsoSinAviso = 11
}

/// <summary>Por qué no se pudo calcular la amortización</summary>
public enum MotivoNoCalculable
{
    /// <summary>
    /// Each reason has an EstatusAmortizacion member of the same name, but the numbers differ:
    /// SinAvisoPrevio is 1 here, 6 there.
    /// </summary>
    SinAvisoPrevio = 1,
    SinValorUmi = 2,
    RequiereOtorgamiento = 3,
    SinSbc = 4,
    AvisoIncompleto = 5
}
