namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>Clase de aviso sobre el archivo de la DIOT, para que la pantalla lo pinte de un color o de otro</summary>
public enum TipoAvisoDiot
{
    /// <summary>Hay facturas o pagos del mes que aún no se descargan del SAT</summary>
    MesAbierto = 0,

    /// <summary>Hay terceros sin región</summary>
    SinRegion8 = 1,

    /// <summary>Terceros extranjeros con datos faltantes</summary>
    ExtranjeroIncompleto = 2,

    /// <summary>Las cifras no cuadran</summary>
    NoCuadra = 3,

    /// <summary>Hay facturas recibidas sin revisar</summary>
    SinRevisar = 4,

    /// <summary>Hay facturas recibidas excluidas por el usuario</summary>
    Excluidos = 5,

    /// <summary>Hay notas de crédito recibidas en el mes que se quedaron fuera</summary>
    NotasExcluidas = 6,

    /// <summary>Hay pagos del mes que quedan fuera del archivo</summary>
    FueraDelArchivo = 7,

    /// <summary>Hay facturas o pagos del mes sin el tipo de cambio que les corresponde</summary>
    SinTipoCambio = 8,

    /// <summary>El proveedor tiene un RFC inválido</summary>
    RfcInvalido = 9,

    /// <summary>El reparto por proveedor deja más de lo que salió en pagos</summary>
    RepartoExcedeSaldo = 10,

    /// <summary>En el reparto hay un proveedor que no existe</summary>
    ProveedorRepartoNoExiste = 11,

    /// <summary>Queda un remanente de importación sin repartir</summary>
    RemanenteImportacion = 12,

    /// <summary>Hay cuentas a las que falta poner su código de la DIOT</summary>
    SinCodigoContable = 13,

    /// <summary>Una fuente no trae base contable</summary>
    SinBaseContable = 14,

    /// <summary>El reparto no pudo generarse sin la contabilidad del mes</summary>
    RepartoSinContabilidad = 15
}
