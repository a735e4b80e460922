using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes;
/// <summary>
/// Declaración SAT con la que se usaron los XML de un mes.
/// </summary>
public sealed record DeclaracionUsada(
    int Id,
    string NumeroOperacion,
    DateTime FechaPresentacion,
    string TipoDeclaracion)
{
    /// <summary>Indica si la declaración es una complementaria.</summary>
    public bool Complementaria =>
        TipoDeclaracion.Contains("Complementaria", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Resumen de facturas XML asociadas a un mes.
/// </summary>
public sealed record XmlMes(
    decimal Facturados,
    int Vigentes,
    int Cancelados,
    int SinTipoCambio);

/// <summary>
/// Estado de la comparación de ingresos de un mes.
/// </summary>
public enum EstadoMesIngresos
{
    /// <summary>Se declara el monto de XML, sin tipo de cambio pendiente.</summary>
    Coincide,
    /// <summary>La declaración arroja una diferencia contra XML.</summary>
    Diferencia,
    /// <summary>El mes contiene XML con tipo de cambio pendiente.</summary>
    TipoCambioPendiente,
    /// <summary>El mes no tiene XML ni declaración.</summary>
    SinDatos,
    /// <summary>El mes aún no termina: no puede haber declaración.</summary>
    Futuro,
    /// <summary>No hay declaración mensual del mes.</summary>
    SinDeclaracion,
    /// <summary>Las declaraciones del mes no traen la sección de ingresos.</summary>
    Sustituida,
    /// <summary>La declaración no tiene su PDF.</summary>
    SinPdf,
    /// <summary>Persona física: los ingresos no se leen.</summary>
    PersonaFisica,
    /// <summary>Los ingresos de la declaración aún no se leen.</summary>
    SinLeer,
    /// <summary>La declaración no trae la sección de ISR.</summary>
    SinSeccion,
    /// <summary>Los renglones leídos no cuadran con el total.</summary>
    NoCuadra,
    /// <summary>Ingresos leídos de la declaración.</summary>
    Leido
}

/// <summary>
/// Comparación declarado vs XML generada por mes para ingresos.
/// </summary>
public sealed record MesIngresos(
    int Mes,
    EstadoMesIngresos Estado,
    DeclaracionUsada? Declaracion,
    string Motivo,
    decimal? Facturados,
    IReadOnlyDictionary<string, decimal> Disminuir,
    IReadOnlyDictionary<string, decimal> Adicionales,
    decimal? Nominales,
    int? FacturasVigentesDeclaradas,
    XmlMes Xml)
{
    /// <summary>XML - declarado. Nulo cuando no hay monto declarado.</summary>
    public decimal? Diferencia => Facturados is decimal f
        ? Xml.Facturados - f
        : null;

    /// <summary>Indica si la diferencia contra XML es relevante.</summary>
    public bool NoCoincide => Diferencia is decimal d && Math.Abs(d) > 1m;

    /// <summary>XML - nominales declarados. Nulo cuando no hay nominales.</summary>
    public decimal? DiferenciaNominales => Nominales is decimal n
        ? Xml.Facturados - n
        : null;

    /// <summary>Indica si la diferencia nominales-XML es relevante.</summary>
    public bool NominalesNoCoinciden => DiferenciaNominales is decimal d && Math.Abs(d) > 1m;
}
/// <summary>
/// Estado de la resolución guardada de un mes.
/// </summary>
public enum EstadoResolucionMes
{
    /// <summary>Se respetó la declaración y la diferencia fue confirmada.</summary>
    Aceptada,
    /// <summary>Se usará el monto XML en una nueva complementaria.</summary>
    NuevaComplementaria,
    /// <summary>La línea queda vinculada a un pendiente.</summary>
    VinculadoPendiente,
    /// <summary>Aún no hay pendiente para la diferencia.</summary>
    SinEvaluar,
    /// <summary>El pendiente de la diferencia sigue abierto.</summary>
    Abierto,
    /// <summary>El usuario resolvió el pendiente de la diferencia.</summary>
    Resuelto
}

/// <summary>
/// Resolución de diferencia guardada para un par empresa-año-mes.
/// </summary>
public sealed record ResolucionMes(
    int Mes,
    decimal Diferencia,
    EstadoResolucionMes Estado,
    int? PendienteId,
    string? Nota,
    string Usuario,
    DateTime? FechaUtc);
