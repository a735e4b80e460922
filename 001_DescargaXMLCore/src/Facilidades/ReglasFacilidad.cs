namespace DescargaXML.Core.Facilidades;

/// <summary>Obligaciones que cubre una regla</summary>
[Flags]
public enum ObligacionesRegla
{
    /// <summary>
    /// Flags: a rule covering several obligations ORs them, e.g. Mensual | Diot = 3.
    /// </summary>
    Ninguna = 0,
    Mensual = 1,
    Diot = 2,
    Anual = 4,
    ContabilidadElectronica = 8
}

/// <summary>Con qué monto se compara el tope</summary>
public enum BaseTope
{
    EjercicioAnterior = 1,
    EjercicioActual = 2,
    Ambos = 3
}

/// <summary>Qué obligación se evalúa</summary>
public enum ObligacionEvaluada
{
    Mensual = 1,
    Diot = 2,
    Anual = 3,
    ContabilidadElectronica = 4,
    OpinionImss = 5
}

/// <summary>A qué tipo de persona aplica la regla</summary>
public enum PersonaRegla
{
    /// <summary>
    /// Moral is 2 here but 0 in TipoPersona; convert by name.
    /// </summary>
    Fisica = 1,
    Moral = 2
}

/// <summary>Cuándo aplica la reactivación</summary>
public enum ReactivacionTope
{
    MismoMes = 1,
    MesSiguiente = 2
}
