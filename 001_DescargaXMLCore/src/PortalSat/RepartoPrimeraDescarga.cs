using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>Un renglón del plan ya repartido en días.</summary>
/// <param name="PeriodoDesde">
/// Primer periodo a cubrir (1 = enero) en lo mensual y la DIOT.
/// </param>
/// <param name="Orden">Posición del renglón en el plan completo: 0, 1, 2…</param>
/// <param name="Dia">
/// Día que le toca según su posición: hoy para los primeros, mañana para los siguientes, y
/// así de a tantos renglones por día como indique el tope.
/// </param>
public sealed record RenglonPlan(
    TipoDocumentoPortalSat Tipo,
    int? Ejercicio,
    int? EjercicioDesde,
    int? PeriodoDesde,
    int? PeriodoHasta,
    int Orden,
    DateOnly Dia);

/// <summary>
/// Reparto de la primera descarga automática: en vez de descargar en un día todo lo que
/// falta, se descargan como mucho unos pocos renglones al día, en orden, a partir de hoy.
/// </summary>
public static class RepartoPrimeraDescarga
{
    /// <summary>Orden en que se recorren los tipos al armar el plan.</summary>
    internal static readonly TipoDocumentoPortalSat[] OrdenFijo =
    [
        TipoDocumentoPortalSat.Constancia,
        TipoDocumentoPortalSat.Opinion,
        TipoDocumentoPortalSat.OpinionImss,
        TipoDocumentoPortalSat.BuzonTributario,
        TipoDocumentoPortalSat.ContabilidadElectronica,
        TipoDocumentoPortalSat.DeclaracionAnual,
        TipoDocumentoPortalSat.VisorSat,
        TipoDocumentoPortalSat.DeclaracionMensual,
        TipoDocumentoPortalSat.Diot,
    ];

    public static IReadOnlyList<RenglonPlan> Calcular(
        IReadOnlyCollection<TipoDocumentoPortalSat> tipos,
        bool anioActual,
        bool anioAnterior,
        DateOnly hoy,
        int porDia = 3)
    {
        // Un tope menor a uno dejaría la división del reparto sin sentido.
        if (porDia < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(porDia), "El tope por día debe ser al menos 1.");
        }

        var elegidos = new HashSet<TipoDocumentoPortalSat>(tipos);
        var renglones = new List<(TipoDocumentoPortalSat Tipo, int? Ejercicio, int? EjercicioDesde, int? PeriodoDesde, int? PeriodoHasta)>();

        // Rows follow OrdenFijo, not the input order. Duplicate types collapse in the set, and
        // types absent from OrdenFijo add no row.
        foreach (var tipo in OrdenFijo.Where(elegidos.Contains))
        {
            switch (tipo)
            {
                case TipoDocumentoPortalSat.ContabilidadElectronica or TipoDocumentoPortalSat.VisorSat:
                    // Both years give a single row with no ejercicio, one year gives a row for
                    // that year, and neither gives no row.
                    if (anioActual && anioAnterior)
                    { renglones.Add((tipo, null, null, null, null)); }
                    else if (anioActual)
                    { renglones.Add((tipo, hoy.Year, null, null, null)); }
                    else if (anioAnterior)
                    { renglones.Add((tipo, hoy.Year - 1, null, null, null)); }
                    break;

                case TipoDocumentoPortalSat.DeclaracionAnual:
                    {
                        // The annual declaration looks one year back. In year Y, the current-year
                        // option means ejercicio Y-1 and the previous-year option means Y-2.
                        var anioActualAEjercicio = hoy.Year - 1;
                        var anioAnteriorAEjercicio = hoy.Year - 2;

                        if (anioActual && anioAnterior)
                        { renglones.Add((tipo, anioActualAEjercicio, anioAnteriorAEjercicio, 0, 0)); }
                        else if (anioActual)
                        { renglones.Add((tipo, anioActualAEjercicio, null, 0, 0)); }
                        else if (anioAnterior)
                        { renglones.Add((tipo, anioAnteriorAEjercicio, null, 0, 0)); }
                        break;
                    }

                // One row per chosen year, the current year first.
                case TipoDocumentoPortalSat.DeclaracionMensual or TipoDocumentoPortalSat.Diot:
                    if (anioActual)
                    { AgregarPeriodos(renglones, tipo, hoy.Year, hoy); }
                    if (anioAnterior)
                    { AgregarPeriodos(renglones, tipo, hoy.Year - 1, hoy); }
                    break;

                default:
                    renglones.Add((tipo, null, null, null, null));
                    break;
            }
        }

        // Orden is the position in the whole plan, and the day is today plus Orden / porDia with
        // integer division. With 3 per day, rows 0–2 fall today, 3–5 tomorrow, and row 7 two days
        // from today.
        return renglones.Select((r, i) => new RenglonPlan(r.Tipo, r.Ejercicio, r.EjercicioDesde, r.PeriodoDesde, r.PeriodoHasta, i, Reparto(hoy, i, porDia))).ToList();
    }

    /// <summary>Día de reparto de una fila: hoy, mañana, ... de a <paramref name="porDia"/>.</summary>
    public static DateOnly Reparto(DateOnly inicio, int indice, int porDia = 3) => inicio.AddDays(indice / porDia);

    /// <summary>
    /// Agrega el renglón de un año del tipo mensual o de DIOT: sólo los periodos cuyo
    /// vencimiento ya pasó. La DIOT no empieza antes de su primer periodo.
    /// </summary>
    private static void AgregarPeriodos(
        List<(TipoDocumentoPortalSat, int?, int?, int?, int?)> renglones,
        TipoDocumentoPortalSat tipo,
        int anio,
        DateOnly hoy)
    {
        var esDiot = tipo == TipoDocumentoPortalSat.Diot;
        // DIOT years before its first period add nothing. In that year it starts at that period
        // instead of 1.
        if (esDiot && anio < EvaluadorDeclaraciones.PrimerPeriodoDiot.Ejercicio)
        { return; }

        var familia = esDiot ? FamiliaDeclaracion.Diot : FamiliaDeclaracion.Mensual;
        var desde = esDiot && anio == EvaluadorDeclaraciones.PrimerPeriodoDiot.Ejercicio ? EvaluadorDeclaraciones.PrimerPeriodoDiot.Periodo : 1;

        // Años anteriores al último periodo vencido van completos; el de ese periodo, hasta él.
        var tope = 0;
        // With no overdue period, tope stays 0 and the year adds nothing. If the last overdue
        // period is 4 of year Y, year Y covers 1–4 and Y-1 covers 1–12.
        var ultimo = EvaluadorDeclaraciones.UltimoPeriodoVencido(familia, hoy);
        if (ultimo is { } u)
        { tope = anio < u.Ejercicio ? 12 : anio == u.Ejercicio ? u.Periodo : 0; }

        // Skips the year when no overdue period falls at or after desde, such as a DIOT start
        // later than the last overdue period.
        if (tope < desde)
        { return; }

        renglones.Add((tipo, anio, null, desde, tope));
    }
}
