using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// Vista del avance de una revalidación para pintarlo en pantalla, con los
/// textos ya en palabras de usuario. Una revalidación vencida se muestra como
/// interrumpida.
/// </summary>
public sealed record AvanceRevalidacion(
    int EmpresaId,
    EstadoRevalidacionVista Estado,
    string Motivo,
    string SolicitadaLocal,
    int CfdiRevisados,
    int CfdiYaEstaban,
    int CfdiPorSubir,
    int RetencionesRevisadas,
    int RetencionesYaEstaban,
    int RetencionesPorSubir,
    IReadOnlyList<string> Avisos,
    string? Error)
{
    /// <summary>
    /// Texto de UNA sola variante. Lo que se acepta como interrupción se arma a
    /// partir de esta misma constante (en Desde), así el valor presentado y el
    /// valor con el que se compara NO pueden divergir.
    /// </summary>
    public const string TextoInterrumpida = "Se interrumpió";

    /// <summary>Indica si la revalidación está bloqueada.</summary>
    public bool Bloqueada { get; init; }

    /// <summary>Indica si el revisor volvería a tomar la revalidación.</summary>
    public bool PuedeVolverARevisar => Estado is EstadoRevalidacionVista.SeInterrumpio
        or EstadoRevalidacionVista.TerminoConError;

    /// <summary>Indica si hay un revisor trabajando o por trabajar en ella.</summary>
    public bool EnProceso => Estado is EstadoRevalidacionVista.EnCola
        or EstadoRevalidacionVista.EnCurso;

    /// <summary>Indica si un revisor ya la está revisando.</summary>
    public bool EnCurso => Estado == EstadoRevalidacionVista.EnCurso;

    /// <summary>
    /// The default arm covers SeInterrumpio and any unlisted value, and it reuses TextoInterrumpida
    /// so the label matches the text Desde compares against.
    /// </summary>
    public (string Clase, string Texto) EstadoVisual => Estado switch
    {
        EstadoRevalidacionVista.EnCola => ("dx-estado-neutro", "En cola"),
        EstadoRevalidacionVista.EnCurso => ("dx-estado-proceso", "En curso"),
        EstadoRevalidacionVista.Terminada => ("dx-estado-ok", "Terminada"),
        EstadoRevalidacionVista.TerminoConError => ("dx-estado-error", "Terminó con error"),
        _ => ("dx-estado-alerta", TextoInterrumpida),
    };

    /// <summary>
    /// Divide los avisos guardados en la base, una línea por aviso, porque van
    /// juntos en una sola columna de texto.
    /// </summary>
    public static IReadOnlyList<string> ListaAvisos(string? avisos) =>
        string.IsNullOrWhiteSpace(avisos)
            ? []
            : avisos.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Arma lo que se pinta a partir de lo guardado en la base. La hora que se
    /// presenta es la de solicitud.
    /// </summary>
    public static AvanceRevalidacion Desde(RevalidacionContable r, DateTime ahoraUtc)
    {
        // Only these two exact texts count as an interruption rather than a failure; any other
        // non-null error means the run ended with an error.
        var interrumpida = r.Error is TextoInterrumpida or "No llegó a correr";

        EstadoRevalidacionVista estado;
        string? error = null;
        // A finished row is judged first, so it never shows as interrupted just because it would
        // also count as expired.
        if (r.TerminadaUtc is not null)
        {
            (estado, error) = interrumpida
                ? (EstadoRevalidacionVista.SeInterrumpio, null)
                : r.Error is not null
                    ? (EstadoRevalidacionVista.TerminoConError, r.Error)
                    : (EstadoRevalidacionVista.Terminada, null);
        }
        else if (CriterioRevalidacion.EsVencida(r, ahoraUtc))
        {
            // An unfinished row that CriterioRevalidacion.EsVencida flags is shown as interrupted,
            // with no error text, so it can be reviewed again.
            estado = EstadoRevalidacionVista.SeInterrumpio;
        }
        else
        {
            // A start time alone makes it in progress; without one it is still queued.
            estado = r.IniciadaUtc is null
                ? EstadoRevalidacionVista.EnCola
                : EstadoRevalidacionVista.EnCurso;
        }

        // InvariantCulture keeps '/' and ':' as written; under some cultures those format
        // characters become other separators.
        return new AvanceRevalidacion(
            r.EmpresaId,
            estado,
            r.Motivo,
            HoraMexico.DesdeUtc(r.SolicitadaUtc).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            r.CfdiRevisados, r.CfdiYaEstaban, r.CfdiPorSubir,
            r.RetencionesRevisadas, r.RetencionesYaEstaban, r.RetencionesPorSubir,
            ListaAvisos(r.Avisos), error);
    }
}
