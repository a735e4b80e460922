using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Facilidades;

/// <summary>
/// Siembra idempotente de las reglas fiscales de obligaciones por
/// ejercicio, a partir de los ejercicios sembrados (2025 y 2026).
///
/// Por ejercicio se modelan estas claves de la RMF:
///
/// - 2.8.1.17, persona física: ingresos de hasta $4 M, sin
///   contabilidad electrónica ni DIOT.
/// - 3.13.17, RESICO: tope de $3.5 M para persona física y $35 M para
///   persona moral, sin contabilidad electrónica ni DIOT.
/// - 3.13.7, persona física: RESICO sin declaración anual.
/// - 3.13.10, persona física: AGAPES, sin mensuales ni anual.
///
/// Cada regla acota las obligaciones que suprime mediante la
/// máscara ObligacionesRegla.
/// </summary>
public static class SiembraReglasFacilidad
{
    /// <summary>Ejercicios cuya siembra el programa realiza.</summary>
    public static readonly int[] Ejercicios = { 2025, 2026 };

    /// <summary>Catálogo de reglas de los ejercicios sembrados.</summary>
    public static IReadOnlyList<ReglaFacilidad> Reglas() =>
        Ejercicios.SelectMany(DelEjercicio).ToList();

    /// <summary>
    /// Reglas de un ejercicio. Mantiene por ejercicio la misma forma:
    /// 2.8.1.17, 3.13.17 (física y moral), 3.13.7 y 3.13.10.
    /// </summary>
    private static IEnumerable<ReglaFacilidad> DelEjercicio(int a) => new[]
    {
        // 2.8.1.17: persona física hasta $4 M en el ejercicio anterior,
        // sin contabilidad electrónica ni DIOT, reactivándose en el
        // mismo mes.
        new ReglaFacilidad
        {
            // Ejercicio, Clave and Persona together form the key AplicarAsync uses to detect
            // existing rules, and the two 3.13.17 entries differ only by Persona. Two years times
            // five entries gives ten rules.
            Ejercicio = a,
            Clave = "2.8.1.17",
            Persona = PersonaRegla.Fisica,
            Nombre = $"2.8.1.17 RMF {a}: persona física con ingresos de hasta $4 M, sin contabilidad electrónica ni DIOT",
            Obligaciones = ObligacionesRegla.Diot | ObligacionesRegla.ContabilidadElectronica,
            Tope = 4000000m,
            BaseTope = BaseTope.EjercicioAnterior,
            Reactivacion = ReactivacionTope.MismoMes,
        },

        // 3.13.17: RESICO sin contabilidad electrónica ni DIOT. El tope
        // toma el ejercicio anterior y el actual; se reactiva en el mes
        // siguiente.
        new ReglaFacilidad
        {
            Ejercicio = a,
            Clave = "3.13.17",
            Persona = PersonaRegla.Fisica,
            Nombre = $"3.13.17 RMF {a}: RESICO sin contabilidad electrónica ni DIOT",
            Obligaciones = ObligacionesRegla.Diot | ObligacionesRegla.ContabilidadElectronica,
            Tope = 3500000m,
            BaseTope = BaseTope.Ambos,
            Reactivacion = ReactivacionTope.MesSiguiente,
        },

        // 3.13.17, moral: RESICO sin contabilidad electrónica ni DIOT.
        new ReglaFacilidad
        {
            Ejercicio = a,
            Clave = "3.13.17",
            Persona = PersonaRegla.Moral,
            Nombre = $"3.13.17 RMF {a}: RESICO sin contabilidad electrónica ni DIOT",
            Obligaciones = ObligacionesRegla.Diot | ObligacionesRegla.ContabilidadElectronica,
            Tope = 35000000m,
            BaseTope = BaseTope.Ambos,
            Reactivacion = ReactivacionTope.MesSiguiente,
        },

        // 3.13.7: persona física en RESICO sin anual.
        new ReglaFacilidad
        {
            Ejercicio = a,
            Clave = "3.13.7",
            Persona = PersonaRegla.Fisica,
            Nombre = $"3.13.7 RMF {a}: RESICO persona física sin declaración anual",
            Obligaciones = ObligacionesRegla.Anual,
            Tope = 3500000m,
            BaseTope = BaseTope.Ambos,
            Reactivacion = ReactivacionTope.MesSiguiente,
        },

        // 3.13.10: AGAPES, sin mensuales ni anual.
        new ReglaFacilidad
        {
            Ejercicio = a,
            Clave = "3.13.10",
            Persona = PersonaRegla.Fisica,
            Nombre = $"3.13.10 RMF {a}: AGAPES con ingresos exentos, sin mensuales ni anual",
            Obligaciones = ObligacionesRegla.Mensual | ObligacionesRegla.Anual,
            Tope = 900000m,
            BaseTope = BaseTope.EjercicioActual,
            Reactivacion = ReactivacionTope.MismoMes,
        },
    };

    /// <summary>
    /// Inserta las reglas de los ejercicios sembrados
    /// que aún no existan. Idempotente: ejecutarla varias veces no
    /// duplica. Devuelve cuántas se han creado.
    /// </summary>
    public static async Task<int> AplicarAsync(AppDbContext db, CancellationToken ct)
    {
        // Only the key columns are read, untracked, because existing rows are compared and never
        // modified.
        var existentes = await db.ReglasFacilidad.AsNoTracking()
            .Select(r => new { r.Ejercicio, r.Clave, r.Persona })
            .ToListAsync(ct);
        // Value tuples compare field by field, so a row matches only when year, key and person
        // type all agree. A matching row is left as stored, even if its Tope or Obligaciones
        // differ from the catalogue here.
        var conjunto = existentes
            .Select(r => (r.Ejercicio, r.Clave, r.Persona))
            .ToHashSet();

        // Candidates are checked against the database only, not against each other, so Reglas()
        // must keep the key unique within each year.
        var nuevas = Reglas()
            .Where(r => !conjunto.Contains((r.Ejercicio, r.Clave, r.Persona)))
            .ToList();
        // Returning before SaveChangesAsync keeps a repeat run to a single query.
        if (nuevas.Count == 0) return 0;

        db.ReglasFacilidad.AddRange(nuevas);
        // Every new rule is written in this one call.
        await db.SaveChangesAsync(ct);
        // On an empty table this returns 10, and on a second run it returns 0.
        return nuevas.Count;
    }
}
