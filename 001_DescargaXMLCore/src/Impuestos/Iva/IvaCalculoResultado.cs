namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>Sentido del renglón: emitido es la venta, recibido es la compra</summary>
public enum LadoIva
{
    /// <summary>
    /// Same numbers as SentidoCfdi, Emitido 0 and Recibido 1, but a separate type.
    /// </summary>
    Emitido = 0,
    Recibido = 1
}

/// <summary>Cifra del cálculo de IVA</summary>
public enum CifraIva
{
    Iva16 = 0,
    Iva8 = 1,
    IvaOtras = 2,
    IvaNotas = 3,
    IvaPagos = 4,
    IvaNeto = 5,
    Ieps = 6,
    IvaRetenido = 7,
    IsrRetenido = 8,
    Base16 = 9,
    Base8 = 10,
    BaseOtras = 11,
    Base0 = 12,
    BaseExenta = 13,
    BaseNotas = 14,
    BaseNeta = 15
}

/// <summary>Resultado de un cambio masivo en el cálculo de IVA</summary>
public enum EstadoMasivoIva
{
    SinCambioElegido = 0,
    SinRenglones = 1,
    Aplicado = 2
}
