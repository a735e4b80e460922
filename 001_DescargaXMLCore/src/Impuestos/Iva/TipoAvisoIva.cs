namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>Clase de aviso sobre el cálculo del IVA</summary>
public enum TipoAvisoIva
{
    /// <summary>
    /// SinTipoCambio is 0 here but 8 in TipoAvisoDiot; the two warning enums do not share numbers.
    /// </summary>
    SinTipoCambio = 0,

    PagoNoProporcional = 1,

    /// <summary>Hay pagos cuyo CFDI relacionado no está en la descarga</summary>
    FacturaNoDescargada = 2,

    /// <summary>Pagos con impuesto pero sin el desglose de <c>pago20:Impuestos</c></summary>
    Pago10SinDesglose = 3,

    /// <summary>Hay notas de crédito recibidas sin su factura relacionada</summary>
    NotaSinFactura = 4,

    /// <summary>Nota de crédito sobre una factura PPD sin complemento de pago</summary>
    NotaSobrePpdSinRep = 5,

    SaldoPpdNoCuadra = 6,

    /// <summary>Hay notas de compensación sin decidir si se incluyen</summary>
    CompensacionSinDecidir = 7,

    /// <summary>El destino que se le eligió a un renglón ya no es válido</summary>
    DestinoIncompatible = 8,

    SinActividadesParaFactor = 9,

    ArrastreIncompleto = 10,

    FactorAnualBloqueado = 11,

    LlegadasTarde = 12,

    MesAnteriorCambio = 13,

    DescargasIncompletas = 14,

    /// <summary>El factor queda fuera de 0 a 1</summary>
    FactorFueraDeRango = 15,

    CombustibleLeidoTrasCierre = 16,

    PedimentoSinImporte = 17,

    PedimentoTrasCierre = 18,

    EquivalenciaInvalida = 19,

    /// <summary>
    /// Closes the list at 20; values 0 to 20 have no gaps.
    /// </summary>
    SaldoAFavorNegativo = 20
}
