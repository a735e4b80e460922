using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Una cifra que puede ir acompañada de su comparativo. El comparativo puede faltar (no hay datos
/// del otro periodo); la cifra no: un rubro a 0 SÍ se reporta, no se omite.
/// </summary>
public readonly record struct Cifra(decimal Actual, decimal? Comparativo)
{
    /// <summary>Actual menos comparativo. null sin comparativo.</summary>
    public decimal? Diferencia => Comparativo is { } c ? Actual - c : null;

    /// <summary>Diferencia en porcentaje sobre el comparativo. null sin comparativo o con comparativo = 0.</summary>
    public decimal? PorcentajeDiferencia => Comparativo is { } c and not 0
        ? Math.Round((Actual - c) / Math.Abs(c) * 100m, 2, MidpointRounding.AwayFromZero)
        : null;
}

/// <summary>Un renglón de un estado financiero, ya calculado.</summary>
public sealed record RenglonFinanciero(
    string Codigo,
    string Nombre,
    string Agrupador,
    RubroFinanciero Rubro,
    string Tipo,
    Cifra Importe,
    bool Resta,
    bool NaturalezaContraria,
    bool Calculado)
{
    /// <summary>El código tal como se escribió; por omisión, el mismo <see cref="Codigo" />.</summary>
    public string CodigoCrudo { get; init; } = Codigo;
}

/// <summary>Un rubro del estado: su renglón de total y los conceptos bajo él.</summary>
public sealed record SeccionFinanciera(
    RubroFinanciero Rubro,
    string Titulo,
    IReadOnlyList<RenglonFinanciero> Renglones,
    Cifra Total);
