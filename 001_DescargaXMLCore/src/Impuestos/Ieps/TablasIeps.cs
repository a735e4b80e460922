using System.Collections.Generic;

namespace DescargaXML.Core.Impuestos.Ieps;

/// <summary>Tipo de IEPS conocido.</summary>
/// <param name="Valores">Cuotas publicadas por el SAT; vacío si no tienen tabla.</param>
/// <param name="PrefijosClave">Prefijos de la clave del concepto que ratifican el tipo.</param>
/// <param name="ClaveDecide">La clave del concepto manda; el texto no basta para decidir.</param>
/// <param name="TasaEstimacion">Tasa que se aproxima a la declarada; <c>null</c> si no aplica.</param>
/// <param name="Principal">El tipo abarca venta y servicios (no solo una parte del sector).</param>
public sealed record TipoIeps(
    string Clave,
    string Nombre,
    FactorIeps Factor,
    IReadOnlyList<decimal> Valores,
    IReadOnlyList<string> PrefijosClave,
    bool ClaveDecide,
    decimal? TasaEstimacion,
    bool EsCombustible,
    bool Principal = false);

/// <summary>Una clasificación complementaria o no desglosada del xls.</summary>
/// <param name="Posible">Dudosa: conviene que el usuario la confirme.</param>
public sealed record ClasificacionNoDesglosado(
    TipoIeps Tipo,
    string Nombre,
    bool Posible);
