using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// La regla para decidir con qué contabilidad se valida un ejercicio cuando hay
/// varias vigentes: se prefieren las que tienen saldos propios del ejercicio y,
/// si no hay, las que tienen algún saldo. Si quedan varias, se usa la del ADD y
/// las demás se citan en el aviso sin sumarse.
/// </summary>
public static class ReglaBaseEjercicio
{
    /// <param name="anio">El ejercicio de los CFDI de la descarga.</param>
    /// <param name="vigentes">Las bases del conjunto, ya filtradas por RFC, ejercicio y alcance.</param>
    /// <param name="tieneSaldosPropios">La base tiene saldos propios del ejercicio.</param>
    /// <param name="tieneAlgo">Hay saldos de cualquier tipo.</param>
    public static DecisionBaseEjercicio Decidir(
        int anio,
        IReadOnlyList<BaseContableRevisada> vigentes,
        Func<BaseContableRevisada, bool> tieneSaldosPropios,
        Func<BaseContableRevisada, bool> tieneAlgo)
    {
        // Bases with their own balances for the year always win; bases with any balance count only
        // when none has its own.
        var candidatas = vigentes.Where(tieneSaldosPropios).ToList();

        // Sin saldos propios, se toman las bases con cualquier saldo.
        if (candidatas.Count == 0)
            candidatas = vigentes.Where(tieneAlgo).ToList();

        // No base has any balance. A lone current base is still chosen, and the notice explains
        // why. With several, Alias stays null but HayQueElegir is false, so the notice stands in
        // for a choice.
        if (candidatas.Count == 0)
            return new DecisionBaseEjercicio(
                Alias: vigentes.Count == 1 ? vigentes[0].Alias : null,
                Candidatas: candidatas,
                Aviso: new AvisoEstados("EjercicioSinSaldos",
                    $"La contabilidad no tiene saldos del ejercicio {anio}."));

        if (candidatas.Count == 1)
            return new DecisionBaseEjercicio(candidatas[0].Alias, candidatas, Aviso: null);

        // Más de una base con los saldos del ejercicio: se elige la que el ADD conoce.
        var delAdd = candidatas.FirstOrDefault(b => b.EsDelAdd);
        // Several candidates and none from the ADD: a null Alias with no notice makes HayQueElegir
        // true, so the user must pick.
        if (delAdd is null)
            return new DecisionBaseEjercicio(Alias: null, candidatas, Aviso: null);

        // The other candidates are only named in the notice; their balances are never added to the
        // chosen base.
        var otras = string.Join(", ",
            candidatas.Where(b => b != delAdd).Select(b => b.Alias));
        return new DecisionBaseEjercicio(delAdd.Alias, candidatas,
            new AvisoEstados("BaseElegidaPorAdd",
                $"Para el ejercicio {anio} hay más de una contabilidad con saldos; se usa " +
                $"{delAdd.Alias}, la del ADD. No se suma {otras}; para usarla pide la " +
                $"contabilidad por su nombre."));
    }
}
