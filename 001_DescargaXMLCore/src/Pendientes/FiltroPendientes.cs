/*
 * Holds the criteria for listing pending items and tests items against them. Month bounds are
 * stored as year*100+month keys, so plain integer comparison follows calendar order. Crear builds
 * a filter from "yyyy-MM" text and defaults to the last twelve months. Incluye checks type,
 * severity and period. Each other Incluye method tests one further criterion, and callers combine
 * the results.
 */
using System.Globalization;

using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

public sealed record FiltroPendientes(int DesdeClave, int HastaClave,
    IReadOnlyList<TipoPendiente> Tipos, SeveridadPendiente? SeveridadMinima)
{
    public FiltroResponsable Responsable { get; init; } = FiltroResponsable.Cualquiera;

    public RangoVencimiento Vence { get; init; } = RangoVencimiento.Todos;

    public IReadOnlySet<EstadoLista> Estados { get; init; }

    /// <summary>
    /// Integer division by 100 recovers the year and the remainder recovers the month.
    /// </summary>
    public string DesdeTexto => $"{DesdeClave / 100:D4}-{DesdeClave % 100:D2}";
    public string HastaTexto => $"{HastaClave / 100:D4}-{HastaClave % 100:D2}";

    public bool AltasSiempre { get; init; }

    public bool SoloVencidos { get; init; }

    public string? Buscar { get; init; }

    public bool SoloPrioritarios { get; init; }

    /// <summary>Usa [PrioridadPendientes] para no duplicar reglas de lista y de métricas.</summary>
    public bool IncluyeBusquedaYPrioridad(TarjetaPendiente t, DateOnly hoy) =>
        (Buscar is null || BusquedaPendientes.Coincide(t, Buscar))
        && (!SoloPrioritarios || PrioridadPendientes.AtenderPrimero(t, hoy));

    public bool IncluyeVencimiento(PendienteCliente p, DateOnly hoy)
    {
        // With SoloVencidos on, only open items that are not postponed past today and have a due
        // date before today pass.
        if (!SoloVencidos)
            return true;
        if (p.Estado != EstadoPendiente.Abierto
            || (p.PospuestoHasta is { } d && d > hoy))
            return false;
        return p.Vencimiento is { } v && v < hoy;
    }

    public bool IncluyeRangoVencimiento(PendienteCliente p, DateOnly hoy)
    {
        if (Vence == RangoVencimiento.Todos)
            return true;
        if (Vence == RangoVencimiento.Sin)
            return p.Vencimiento is null;
        // Every remaining range needs a due date, so items without one fail.
        if (p.Vencimiento is not { } v)
            return false;
        return Vence switch
        {
            RangoVencimiento.Vencidos => v < hoy,
            RangoVencimiento.Hoy => v == hoy,
            RangoVencimiento.Semana => v >= hoy && v <= hoy.AddDays(DiasHastaDomingo(hoy)),
            RangoVencimiento.Mes => v >= hoy
                && v <= new DateOnly(hoy.Year, hoy.Month, DateTime.DaysInMonth(hoy.Year, hoy.Month)),
            _ => true
        };
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so Wednesday (3) gives 7 - 3 = 4 days until Sunday.
    /// </summary>
    private static int DiasHastaDomingo(DateOnly hoy) =>
        hoy.DayOfWeek == DayOfWeek.Sunday ? 0 : 7 - (int)hoy.DayOfWeek;

    /// <summary>Par vacío significa últimos doce meses y siempre acompañan las altas. Par completo manda el rango; si coincide con ese valor, acompañan las altas.</summary>
    public static FiltroPendientes Crear(string desde, string hasta,
        IReadOnlyList<TipoPendiente>? tipos, SeveridadPendiente? severidad, DateOnly hoy)
    {
        // Going back eleven months and counting the current month gives a twelve-month window.
        var inicioDefecto = hoy.AddMonths(-11);
        var d = Clave(desde) ?? inicioDefecto.Year * 100 + inicioDefecto.Month;
        var h = Clave(hasta) ?? hoy.Year * 100 + hoy.Month;
        // Reversed bounds are swapped rather than rejected.
        if (d > h)
            (d, h) = (h, d);
        // High-severity items bypass the period range when both bounds are blank. They also bypass
        // it when both bounds are given and equal the default window.
        bool sinRango = string.IsNullOrWhiteSpace(desde) && string.IsNullOrWhiteSpace(hasta);
        bool pareja = !string.IsNullOrWhiteSpace(desde) && !string.IsNullOrWhiteSpace(hasta);
        bool valorPorDefecto = d == inicioDefecto.Year * 100 + inicioDefecto.Month
            && h == hoy.Year * 100 + hoy.Month;
        return new FiltroPendientes(d, h, tipos ?? [], severidad)
        {
            AltasSiempre = sinRango || (pareja && valorPorDefecto)
        };
    }

    /// <summary>
    /// Null text, or text not exactly in "yyyy-MM" form, gives null, and the caller falls back to a
    /// default bound.
    /// </summary>
    private static int? Clave(string? texto) =>
        DateTime.TryParseExact(texto, "yyyy-MM", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var m)
            ? m.Year * 100 + m.Month
            : null;


    public bool IncluyeTipoYSeveridad(PendienteCliente p) =>
        (Tipos.Count == 0 || Tipos.Contains(p.Tipo))
        && (SeveridadMinima is not { } s || p.Severidad >= s);

    public bool Incluye(PendienteCliente p)
    {
        if (!IncluyeTipoYSeveridad(p))
            return false;
        // Items without an Ejercicio skip the period check and pass.
        if (p.Ejercicio is not { } ejercicio)
            return true;
        if (AltasSiempre && p.Severidad == SeveridadPendiente.Alta)
            return true;
        // A null or zero Periodo counts as month 12, so a whole-year item sorts at the end of its
        // year.
        int clave = ejercicio * 100 + (p.Periodo is null or 0 ? 12 : p.Periodo.Value);
        return clave >= DesdeClave && clave <= HastaClave;
    }

}
