namespace DescargaXML.Core.Declaraciones;

/// <summary>Estado de una celda (declaración × mes) en el tablero de cumplimiento</summary>
public enum EstadoCelda
{
    /// <summary>Aún no se verifica la declaración de ese mes</summary>
    SinConstancia = 0,
    /// <summary>No aplica presentar</summary>
    NoAplica = 1,
    /// <summary>El mes aún está abierto: todavía no vence</summary>
    AunNoVence = 2,
    /// <summary>Todavía no se revisa</summary>
    SinRevisar = 3,
    /// <summary>No se pudo verificar — requiere revisión manual</summary>
    Fallo = 4,
    /// <summary>Venció y no se ha presentado</summary>
    FaltaDeclarar = 5,
    /// <summary>Se presentó pero le falta el pago</summary>
    FaltaPago = 6,
    /// <summary>Presentada y pagada según el SAT</summary>
    EnOrden = 7,
    /// <summary>Marcado manualmente como no verificar</summary>
    Excluida = 8
}

/// <summary>Régimen del contribuyente, para decidir qué declaraciones le toca presentar</summary>
public enum TipoPersona
{
    /// <summary>Persona moral</summary>
    Moral = 0,
    /// <summary>Persona física</summary>
    Fisica = 1
}
