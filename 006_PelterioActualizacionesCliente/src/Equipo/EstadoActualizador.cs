/*
 * Record of the updater's state: the version prepared, since when it has waited for jobs, pending
 * reports, and the last application result.
 */
using System;
using System.Collections.Generic;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

public sealed record EstadoActualizador(
    string? VersionPreparada,
    DateTimeOffset? EsperandoJobsDesde,
    IReadOnlyList<ReportePendiente> ReportesPendientes,
    ResultadoAplicacion? UltimoResultado,
    DateTimeOffset? UltimaSolicitudAtendidaUtc = null)
{
    /// <summary>
    /// Starting state with nothing prepared and an empty report list instead of null.
    /// </summary>
    public static EstadoActualizador Vacio { get; } = new(
        null,
        null,
        Array.Empty<ReportePendiente>(),
        null,
        null);
}
