namespace DescargaXML.Core.CargaManual;

/// <summary>Qué documento es. El operador lo dice por renglón; el sistema no lo adivina</summary>
public enum TipoDocumentoCargado
{
    /// <summary>
    /// Starts at 1: an unset row type is 0 and matches no document. Numbers differ from
    /// DocumentoPortalMcp, which starts Constancia at 0.
    /// </summary>
    Constancia = 1,
    OpinionSat = 2,
    OpinionImss = 3,
    DeclaracionMensual = 4,
    Diot = 5,
    AcuseContabilidad = 6,

    /// <summary>La declaración anual</summary>
    DeclaracionAnual = 7
}

/// <summary>Cómo quedó cada renglón de la carga</summary>
public enum EstadoRenglonCarga
{
    /// <summary>Se leyó y los datos son aptos. Todavía no se guarda nada</summary>
    Leido = 1,

    /// <summary>Se leyó pero faltan datos que no se sacan del archivo</summary>
    FaltaCapturar = 2,

    /// <summary>No le corresponde a esta empresa: el RFC no es el suyo</summary>
    Rechazado = 3,

    /// <summary>Ya está capturado. No se sustituye: el usuario lo ve y decide</summary>
    YaExiste = 4,

    /// <summary>En el lote venía algo que no es PDF. No es un error: se ignora y se dice</summary>
    NoEsPdf = 5,

    /// <summary>Quedó guardado</summary>
    Guardado = 6,

    /// <summary>De plano no se pudo leer</summary>
    Error = 7
}
