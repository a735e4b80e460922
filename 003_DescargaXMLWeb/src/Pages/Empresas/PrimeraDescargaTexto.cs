/*
 * Static helpers that turn document types, row states, plan origins and days into the Spanish
 * text, CSS classes and tray links the page shows. Reparto writes the schedule summary by grouping
 * rows per day and uses Dia and Enumerar for the wording. Anio describes the year a row covers and
 * uses DependeDelAnio to decide whether a year applies at all. Days and month names use the es-MX
 * culture, while years are written with the invariant culture.
 */
using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// Textos de la página, por nombre y no por el identificador que arrastra el formulario.
/// </summary>
public static class PrimeraDescargaTexto
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// A value outside the list falls back to its enum name.
    /// </summary>
    public static string Documento(TipoDocumentoPortalSat tipo) => tipo switch
    {
        TipoDocumentoPortalSat.Constancia => "Constancia de situación fiscal",
        TipoDocumentoPortalSat.Opinion => "Opinión de cumplimiento del SAT",
        TipoDocumentoPortalSat.OpinionImss => "Opinión de cumplimiento del IMSS",
        TipoDocumentoPortalSat.BuzonTributario => "Buzón tributario",
        TipoDocumentoPortalSat.ContabilidadElectronica => "Contabilidad electrónica",
        TipoDocumentoPortalSat.DeclaracionAnual => "Declaración anual",
        TipoDocumentoPortalSat.VisorSat => "Visor de nómina",
        TipoDocumentoPortalSat.DeclaracionMensual => "Declaraciones mensuales",
        TipoDocumentoPortalSat.Diot => "DIOT",
        _ => tipo.ToString(),
    };

    /// <summary>
    /// Five types depend on the year; the same rule drives the year check on posting and the "—" in
    /// Anio.
    /// </summary>
    public static bool DependeDelAnio(TipoDocumentoPortalSat tipo) =>
        tipo is TipoDocumentoPortalSat.DeclaracionAnual
            or TipoDocumentoPortalSat.DeclaracionMensual
            or TipoDocumentoPortalSat.Diot
            or TipoDocumentoPortalSat.ContabilidadElectronica
            or TipoDocumentoPortalSat.VisorSat;

    /// <summary>
    /// Any other day, past or future, becomes weekday, day number and month name in Spanish.
    /// </summary>
    public static string Dia(DateOnly dia, DateOnly hoy) =>
        dia == hoy ? "hoy"
        : dia == hoy.AddDays(1) ? "mañana"
        : dia.ToString("dddd d 'de' MMMM", Es);

    public static string Reparto(IReadOnlyList<RenglonPlan> renglones, DateOnly hoy)
    {
        // An empty plan yields a fixed sentence, so Enumerar never gets an empty list from here.
        if (renglones.Count == 0)
            return "Nada que bajar con esta selección.";

        // Example: three rows today and two tomorrow give the parts "3 hoy" and "2 mañana" in date
        // order.
        var partes = renglones
            .GroupBy(r => r.Dia)
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {Dia(g.Key, hoy)}")
            .ToList();

        // This equals partes.Count, since both count distinct days.
        var dias = renglones.Select(r => r.Dia).Distinct().Count();

        // Continuing the example: "Se bajan 3 hoy y 2 mañana. Son 5 sesiones en 2 días."
        return $"Se bajan {Enumerar(partes)}. Son {renglones.Count} sesiones en {dias} {(dias == 1 ? "día" : "días")}.";
    }

    public static string Anio(TipoDocumentoPortalSat tipo, int? ejercicio, int? ejercicioDesde, int? periodoDesde, int? periodoHasta, int anioHoy)
    {
        if (!DependeDelAnio(tipo))
            return "—";

        // For these two types a null ejercicio means the row covers both years.
        if (tipo is TipoDocumentoPortalSat.ContabilidadElectronica or TipoDocumentoPortalSat.VisorSat)
            return ejercicio is null ? "Año actual y anterior" : ejercicio.Value.ToString(CultureInfo.InvariantCulture);

        // With both values set, the start year comes first, as in "N-1 y N".
        if (tipo == TipoDocumentoPortalSat.DeclaracionAnual)
            return ejercicioDesde is null ? ejercicio.ToString()! : $"{ejercicioDesde} y {ejercicio}";

        // Monthly returns and DIOT fall back to anioHoy when ejercicio is null.
        var ejercicioTexto = (ejercicio ?? anioHoy).ToString(CultureInfo.InvariantCulture);
        if (periodoDesde is null || periodoHasta is null)
            return ejercicioTexto;

        // For example, periods 1 and 3 give "N, de enero a marzo".
        return $"{ejercicioTexto}, de {NombreMes(periodoDesde.Value)} a {NombreMes(periodoHasta.Value)}";
    }

    /// <summary>
    /// Solo es una liga de lectura a las bandejas. No baja nada ni cambia el plan.
    /// </summary>
    /// <param name="ejercicio">
    /// Ejercicio de la bandeja; sin él se usa <paramref name="anioHoy"/>.
    /// </param>
    public static string Liga(TipoDocumentoPortalSat tipo, int empresaId, int? ejercicio, int anioHoy)
    {
        // Computed for every type, even those whose link does not use the year.
        var anio = (ejercicio ?? anioHoy).ToString(CultureInfo.InvariantCulture);
        // Constancia and the two opinions link by company only; the year goes into the query
        // string only for year-based trays.
        return tipo switch
        {
            TipoDocumentoPortalSat.Constancia => $"/Constancias?Filtrado=true&EmpresaIds={empresaId}",
            TipoDocumentoPortalSat.Opinion or TipoDocumentoPortalSat.OpinionImss => $"/Opiniones?Filtrado=true&EmpresaIds={empresaId}",
            TipoDocumentoPortalSat.BuzonTributario => $"/BuzonTributario?Filtrado=true&EmpresaId={empresaId}",
            TipoDocumentoPortalSat.ContabilidadElectronica => $"/ContabilidadElectronica?Filtrado=true&EmpresaIds={empresaId}&Anio={anio}",
            TipoDocumentoPortalSat.VisorSat => $"/VisorSat?Filtrado=true&EmpresaId={empresaId}&Ejercicio={anio}",
            TipoDocumentoPortalSat.DeclaracionAnual => $"/Declaraciones?Filtrado=true&EmpresaIds={empresaId}&Familia=Anual&Anio={anio}",
            TipoDocumentoPortalSat.DeclaracionMensual => $"/Declaraciones?Filtrado=true&EmpresaIds={empresaId}&Familia=Mensual&Anio={anio}",
            TipoDocumentoPortalSat.Diot => $"/Declaraciones?Filtrado=true&EmpresaIds={empresaId}&Familia=Diot&Anio={anio}",
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Documento sin página de destino."),
        };
    }

    /// <summary>
    /// The year and day only make a valid date; only the month name is printed, and the month is
    /// clamped, so 0 reads as enero and 13 as diciembre.
    /// </summary>
    private static string NombreMes(int mes) =>
        new DateTime(2000, Math.Clamp(mes, 1, 12), 1).ToString("MMMM", Es);

    /// <summary>
    /// Cuatro carriles, cuatro colores.
    /// </summary>
    public static string ClaseEstado(EstadoPrimeraDescarga estado) => estado switch
    {
        EstadoPrimeraDescarga.Hecho => "dx-estado-ok",
        EstadoPrimeraDescarga.Fallido => "dx-estado-error",
        EstadoPrimeraDescarga.Pausado => "dx-estado-alerta",
        _ => "dx-estado-proceso",
    };

    /// <summary>
    /// "Pausado" no es un fallo; Reanudar vuelve a programar los pausados.
    /// </summary>
    public static string Estado(EstadoPrimeraDescarga estado) => estado switch
    {
        EstadoPrimeraDescarga.Programado => "Programado",
        EstadoPrimeraDescarga.Solicitado => "En curso",
        EstadoPrimeraDescarga.Hecho => "Hecho",
        EstadoPrimeraDescarga.Fallido => "Falló",
        EstadoPrimeraDescarga.Pausado => "Pausado",
        _ => estado.ToString(),
    };

    /// <summary>
    /// Any origin other than Recuperacion is shown as first download.
    /// </summary>
    public static string Origen(OrigenPlanPortal origen) => origen switch
    {
        OrigenPlanPortal.Recuperacion => "Recuperación de PDF",
        _ => "Primera descarga",
    };

    /// <summary>
    /// Tres o más entre comas y "y" solo antes del último.
    /// </summary>
    private static string Enumerar(IReadOnlyList<string> partes) => partes.Count switch
    {
        0 => "",
        1 => partes[0],
        _ => $"{string.Join(", ", partes.Take(partes.Count - 1))} y {partes[^1]}",
    };
}
