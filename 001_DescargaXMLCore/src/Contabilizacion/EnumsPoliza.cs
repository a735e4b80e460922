namespace DescargaXML.Core.Contabilizacion;

/// <summary>Cómo se agrupan los CFDI en pólizas</summary>
public enum AgrupacionPolizas
{
    PorUuid = 0,
    PorDia = 1,
    PorMes = 2
}

/// <summary>Estado de conciliación de un movimiento bancario contra los pagos ya contabilizados del CFDI</summary>
public enum EstadoConciliacionMovimiento
{
    /// <summary>Hay un pago contabilizado contra este banco del mismo monto</summary>
    Conciliado = 0,

    /// <summary>No hay nada contabilizado que coincida</summary>
    SinSoporte = 1,

    /// <summary>Hay más de un pago del mismo monto y no se puede saber cuál corresponde</summary>
    Ambiguo = 2,

    Error = 3
}

/// <summary>Forma de contabilizar un CFDI</summary>
public enum FormaPoliza
{
    Provision = 0,
    ProvisionYPago = 1,
    PagoDirecto = 2,
    Pago = 3
}

public enum MovimientosPoliza
{
    PorCfdi = 0,
    Consolidados = 1
}

/// <summary>De dónde sale la cuenta superior</summary>
public enum OrigenCuentaSuperior
{
    Parecido = 0,
    PorMoneda = 1,
    Ninguna = 2
}

/// <summary>Qué alta se le está dando a un tercero</summary>
public enum PapelAltaTercero
{
    Cliente = 0,

    Proveedor = 1
}

/// <summary>
/// Values run 0 to 28 with no gaps; Otro is last.
/// </summary>
public enum PapelContable
{
    Proveedor = 0,
    Acreedor = 1,
    Cliente = 2,
    Banco = 3,
    IvaAcreditablePagado = 4,
    IvaAcreditablePendiente = 5,
    IvaImportacionPagado = 6,
    IvaImportacionPendiente = 7,
    IepsAcreditablePagado = 8,
    IepsAcreditablePendiente = 9,
    IvaTrasladadoCobrado = 10,
    IvaTrasladadoNoCobrado = 11,
    IepsTrasladadoCobrado = 12,
    IepsTrasladadoNoCobrado = 13,
    IsrRetenidoPorPagar = 14,
    IvaRetenidoPorPagar = 15,
    IvaRetenidoPendiente = 16,
    IsrRetenidoPendiente = 17,
    ImpuestosAFavor = 18,
    IvaRetenidoAFavor = 19,
    IsrRetenidoAFavor = 20,
    Ingreso = 21,
    Gasto = 22,
    ActivoFijo = 23,
    ObligacionNomina = 24,
    Nomina = 25,
    DiferenciaCambiaria = 26,
    ImpuestosLocales = 27,
    Otro = 28
}

/// <summary>Cómo decide el sistema si un CFDI se provisiona o no</summary>
public enum PoliticaContabilizacion
{
    /// <summary>
    /// SegunHistorial is zero and so the value of an unset policy.
    /// </summary>
    SegunHistorial = 0,
    ProvisionarTodo = 1,
    PueConPagoDirecto = 2
}

/// <summary>
/// Emitido 0 and Recibido 1, as in TipoSolicitud and LadoIva; SentidoVisor numbers the same pair
/// from 1.
/// </summary>
public enum SentidoCfdi
{
    Emitido = 0,
    Recibido = 1
}

/// <summary>Tasa de IVA del padrón</summary>
public enum TasaIvaPadron
{
    /// <summary>
    /// Tasa16 is zero, so an unset padrón rate reads as 16%.
    /// </summary>
    Tasa16 = 0,
    Tasa8 = 1,
    Tasa0 = 2,
    Exento = 3
}

public enum TipoPagoCfdi
{
    Complemento = 0,
    Pue = 1
}

/// <summary>Tipos de contenido de los archivos que se generan</summary>
public static class TiposContenido
{
    /// <summary>
    /// Declares windows-1252, so the bytes of a generated text file must be in that code page for
    /// the header to match.
    /// </summary>
    public const string Txt = "text/plain; charset=windows-1252";
    public const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}
