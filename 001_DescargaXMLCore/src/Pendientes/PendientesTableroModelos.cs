namespace DescargaXML.Core.Pendientes;

/// <summary>Columnas del tablero de pendientes</summary>
public enum ColumnaTablero
{
    /// <summary>
    /// Zero-based and fewer than the FuentePendientes bits; a column number does not match a source
    /// number.
    /// </summary>
    Declaraciones = 0,
    Opiniones = 1,
    Documentos = 2,
    SinContabilizar = 3,
    Errores = 4,
    Cancelaciones = 5,
    ContabilidadElectronica = 6,
    NominaSat = 7,
    Efos = 8,
    Anticipos = 9,
    Buzon = 10,
    Infonavit = 11,
    Validaciones = 12,
    Manuales = 13
}

/// <summary>Lo que se puede hacer con un pendiente</summary>
public enum AccionPendiente
{
    /// <summary>
    /// Starts at 1; 0 is no action.
    /// </summary>
    Comentar = 1,
    Posponer = 2,
    QuitarAplazamiento = 3,
    Resolver = 4,
    Reabrir = 5,
    Reasignar = 6
}

/// <summary>Columna por estado del pendiente</summary>
public enum ColumnaEstado
{
    PorAtender = 0,
    Pospuesto = 1,
    Resuelto = 2,
    Cerrado = 3
}

/// <summary>Filtro de estado de la lista de pendientes</summary>
public enum EstadoLista
{
    Abiertos = 0,
    Pospuestos = 1,
    Atendidos = 2,
    Resueltos = 3
}

/// <summary>Filtro por vencimiento de la lista de pendientes</summary>
public enum RangoVencimiento
{
    Todos = 0,
    Vencidos = 1,
    Hoy = 2,
    Semana = 3,
    Mes = 4,
    Sin = 5
}
