using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Facilidades;

/// <summary>
/// Exclusiones de una empresa en una obligación y un ejercicio: validación de
/// la regla o de la nota que la documenta, la exclusión que aplica a un periodo
/// y el mes desde el que deja de aplicar cuando la regla impone tope.
/// </summary>
public static class ReglasExclusion
{
    /// <summary>
    /// Etiqueta de la exclusión sin regla, que se documenta con una nota.
    /// </summary>
    public const string EtiquetaOtra = "Otra";

    /// <summary>
    /// Any trimmed length other than 12 is treated as Fisica.
    /// </summary>
    public static PersonaRegla PersonaDe(string rfc)
        => rfc.Trim().Length == 12 ? PersonaRegla.Moral : PersonaRegla.Fisica;

    /// <summary>
    /// Comprueba que una exclusión con estos datos valga y da el mensaje con que
    /// rechazarla; null si vale. Sin regla basta una nota. Con reglaYaAsignada se
    /// admite la regla desactivada y no se comprueba que cubra la obligación.
    /// </summary>
    public static string? Validar(int ejercicio, ObligacionEvaluada obligacion,
                                  string rfc, ReglaFacilidad? regla, string? nota,
                                  bool reglaYaAsignada = false)
    {
        if (regla == null)
        {
            // A note that is only whitespace does not count.
            if (!string.IsNullOrWhiteSpace(nota)) return null;
            return "Con \"Otra\" escribe una nota con el motivo.";
        }

        if (regla.Ejercicio != ejercicio) return "La regla es de otro ejercicio.";
        // Una regla desactivada solo se admite si ya estaba asignada.
        if (!regla.Activa && !reglaYaAsignada) return "La regla está desactivada.";
        if (regla.Persona != PersonaDe(rfc))
            return regla.Persona != PersonaRegla.Fisica
                ? "La regla no es para personas físicas."
                : "La regla no es para personas morales.";
        if (!reglaYaAsignada && !ObligacionesReglaExt.Incluye(regla.Obligaciones, obligacion))
            return $"La regla no cubre {ObligacionesReglaExt.Nombre(obligacion)}.";

        return null;
    }

    /// <summary>
    /// La exclusión de una obligación y un ejercicio que aplica al periodo: sin
    /// mes de reactivación aplica siempre; con él, solo a los meses 1..12
    /// anteriores a ese mes.
    /// </summary>
    public static ExclusionVigente? Aplicable(IEnumerable<ExclusionVigente> exclusiones,
        ObligacionEvaluada obligacion, int ejercicio, int periodo)
    {
        // Only the first match is used; duplicates for the same obligation and year are ignored.
        ExclusionVigente? e = exclusiones.FirstOrDefault(
            x => x.Obligacion == obligacion && x.Ejercicio == ejercicio);
        if (e == null) return null;
        // With no reactivation month, it applies to any periodo, even one outside 1..12.
        if (e.ReactivadaDesdeMes is not int desde) return e;
        // With desde 4, only periods 1 to 3 keep the exclusion. Periods outside 1..12 lose it.
        return periodo >= 1 && periodo <= 12 && periodo < desde ? e : null;
    }

    /// <summary>
    /// Mes del ejercicio desde el que la exclusión deja de aplicar por tope: 1 si
    /// los ingresos del ejercicio anterior lo rebasan; si no, el mes en que los
    /// ingresos acumulados del ejercicio lo rebasan, o el siguiente según la
    /// regla. null si no impone tope, no se alcanza o el mes pasaría de 12.
    /// </summary>
    public static int? MesReactivacion(ReglaFacilidad regla, IngresosTope ingresos)
    {
        if (regla.Tope is not decimal tope) return null;

        int? mes = null;
        if (regla.BaseTope is BaseTope.EjercicioAnterior or BaseTope.Ambos
            && ingresos.EjercicioAnterior is decimal anterior && anterior > tope)
            mes = 1;

        // Runs only when the previous-year check left mes null, so month 1 takes precedence.
        if (mes == null && regla.BaseTope is BaseTope.EjercicioActual or BaseTope.Ambos
            && MesQueRebasa(tope, ingresos.MesesActual) is int m)
        {
            // If the accumulated income first rebasa the tope in month 5, MismoMes gives 5 and the
            // other option gives 6. From month 12, the following month would be 13, so the result
            // stays null.
            int candidato = regla.Reactivacion == ReactivacionTope.MismoMes ? m : m + 1;
            if (candidato <= 12) mes = candidato;
        }
        return mes;
    }

    /// <summary>
    /// Si con lo que va del ejercicio la regla ya no aplicará en el siguiente: el siguiente mide su
    /// tope contra este ejercicio como "anterior", así que solo cuenta en las reglas que miran el
    /// ejercicio anterior y cuando los ingresos acumulados rebasan el tope.
    /// </summary>
    public static bool NoAplicaraElSiguiente(ReglaFacilidad regla, IngresosTope ingresos)
        => regla.Tope is decimal tope
           && regla.BaseTope is BaseTope.EjercicioAnterior or BaseTope.Ambos
           && ingresos.MesesActual.Take(12).Sum() > tope;

    /// <summary>Mes 1..12 en el que los ingresos acumulados rebasan el tope; null si no.</summary>
    private static int? MesQueRebasa(decimal tope, IReadOnlyList<decimal> meses)
    {
        decimal acumulado = 0m;
        // Only the first 12 entries are added; any extra ones are ignored.
        for (int i = 0; i < meses.Count && i < 12; i++)
        {
            acumulado += meses[i];
            // The comparison is strict, so income exactly equal to the tope does not count. With
            // tope 100 and months 40, 60, 10, the total is 100 in month 2 and 110 in month 3, so
            // this returns 3.
            if (acumulado > tope) return i + 1;
        }
        return null;
    }
}

/// <summary>
/// Lo necesario para marcar una obligación como excluida: empresa, ejercicio,
/// obligación, la regla que la excluye o la nota que la documenta, y el mes
/// desde el que deja de aplicar.
/// </summary>
public sealed record DatosExclusion(int EmpresaId, int Ejercicio, ObligacionEvaluada Obligacion,
    int? ReglaFacilidadId, string? Nota, int? ReactivadaDesdeMes);

/// <summary>
/// El resultado de excluir: si se guardó y, cuando no, el mensaje con la razón.
/// </summary>
public sealed record ResultadoExclusion(bool Exito, string? Mensaje);
