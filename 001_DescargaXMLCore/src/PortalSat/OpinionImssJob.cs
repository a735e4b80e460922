using DescargaXML.Core.Dominio;
using Hangfire;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Trabajo de Hangfire que revisa la opinión de cumplimiento ante IMSS de las empresas.
/// </summary>
public sealed class OpinionImssJob
{
    private readonly ServicioOpinionesImss _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Same shape as OpinionCumplimientoJob, with ServicioOpinionesImss in place of
    /// ServicioOpiniones.
    /// </summary>
    public OpinionImssJob(ServicioOpinionesImss servicio, ServicioIntentosPortalSat intentos)
    { _servicio = servicio; _intentos = intentos; }

    /// <summary>
    /// A cada empresa con la opinión del mes por (re)intentar le crea un intento automático y lo corre aquí
    /// mismo, una tras otra; se detiene si el portal responde su página de error en la entrada en empresas
    /// seguidas.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in await _servicio.EmpresasPorIntentarAsync(ct))
        {
            var intentoId = await _intentos.EnCandadoAsync(async () => await _servicio.DebeIntentarseAsync(empresaId, ct)
                ? await _intentos.CrearIntentoAsync(empresaId, _servicio.Tipo, OrigenLote.Automatico, EstadoIntentoPortalSat.Pendiente, ct)
                : (int?)null, ct);
            if (intentoId is null) continue;

            if (await _intentos.CorrerAutomaticoAsync(_servicio, intentoId.Value, corte, ct))
                return;
        }
    }
}
