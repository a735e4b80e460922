using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Renglón <b>proyectado</b> de la primera descarga automática: una fila por tipo de
/// documento (con su ejercicio y, cuando aplica, su rango de periodos) y el <b>día</b> en
/// que corresponde traerlo. En vez de descargar en un mismo día todo lo que falta, los
/// renglones se reparten en días a partir de hoy
/// (<see cref="RepartoPrimeraDescarga.Calcular"/>).
/// </summary>
public class PrimeraDescargaPortal
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    /// <summary>
    /// The type decides which range fields are filled: monthly and DIOT rows use periods, and only
    /// the annual declaration uses EjercicioDesde.
    /// </summary>
    public TipoDocumentoPortalSat TipoDocumento { get; set; }
    /// <summary>Ejercicio sobre el que se descarga; nulo en los tipos sin ejercicio.</summary>
    public int? Ejercicio { get; set; }
    /// <summary>
    /// Primer ejercicio del rango cuando la fila cubre más de un ejercicio.
    /// </summary>
    public int? EjercicioDesde { get; set; }
    /// <summary>
    /// Rango de periodos que cubre la fila cuando el tipo se descarga por periodo.
    /// </summary>
    public int? PeriodoDesde { get; set; }
    /// <summary>
    /// The end is inclusive: the planner stores 1 to 4 when the last overdue period is 4. Annual
    /// declaration rows carry 0 in both bounds.
    /// </summary>
    public int? PeriodoHasta { get; set; }
    /// <summary>Posición del renglón en el reparto.</summary>
    public int Orden { get; set; }
    /// <summary>El día en que corresponde ejecutarlo.</summary>
    public DateOnly Dia { get; set; }
    public EstadoPrimeraDescarga Estado { get; set; } = EstadoPrimeraDescarga.Programado;
    /// <summary>
    /// El <see cref="IntentoPortalSat"/> —la operación que se lanzó para este renglón—, si
    /// lo hay.
    /// </summary>
    public int? IntentoPortalSatId { get; set; }
    public IntentoPortalSat? IntentoPortalSat { get; set; }
    public DateTime CreadoUtc { get; set; }
    public int? CreadoPorId { get; set; }
    /// <summary>Quién generó el renglón.</summary>
    public OrigenPlanPortal Origen { get; set; }
}

/// <summary>
/// Job de Hangfire: ejecuta el día de hoy de la primera descarga automática. Hangfire no
/// lo reintenta por su cuenta.
/// </summary>
public sealed class PrimeraDescargaPortalJob
{
    private readonly ServicioPrimeraDescarga _servicio;

    public PrimeraDescargaPortalJob(ServicioPrimeraDescarga servicio) => _servicio = servicio;

    /// <summary>
    /// Hangfire runs this job only on servers that process the portal-sat queue. With zero retries,
    /// a failed run moves straight to the failed state.
    /// </summary>
    [Queue("portal-sat")]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct) =>
        await _servicio.EjecutarDiaAsync(ct, null);
}
