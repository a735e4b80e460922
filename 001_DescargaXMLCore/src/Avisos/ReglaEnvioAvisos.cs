using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>Qué toca mandar en un día según la frecuencia de los avisos.</summary>
public static class ReglaEnvioAvisos
{
    /// <summary>De lunes a viernes.</summary>
    public static bool EsDiaHabil(DateOnly hoy)
        => hoy.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    /// <summary>
    /// Sábado y domingo no hay quién atienda los pendientes: esos días no se manda nada.
    /// </summary>
    public static QueTocaHoy Calcular(FrecuenciaAvisos f, DateOnly hoy)
    {
        // Weekends return Nada for every frequency, so even the Monday high-severity safeguard
        // never falls on them.
        if (!EsDiaHabil(hoy))
        {
            return QueTocaHoy.Nada;
        }

        // Nunca and any unlisted value mean no summary on any day.
        var resumen = f switch
        {
            FrecuenciaAvisos.Diario => true,
            FrecuenciaAvisos.LunesMiercolesViernes => hoy.DayOfWeek is DayOfWeek.Monday
                or DayOfWeek.Wednesday or DayOfWeek.Friday,
            FrecuenciaAvisos.Semanal => hoy.DayOfWeek == DayOfWeek.Monday,
            _ => false // Nunca
        };

        if (resumen)
        {
            return QueTocaHoy.Resumen;
        }

        // En Nunca el resumen no se manda más, pero la salvaguarda de severidad alta sí.
        return hoy.DayOfWeek == DayOfWeek.Monday ? QueTocaHoy.SoloAltos : QueTocaHoy.Nada;
    }
}
