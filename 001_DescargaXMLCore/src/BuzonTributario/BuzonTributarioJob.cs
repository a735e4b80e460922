using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>Tarea periódica que sincroniza el buzón tributario: avisos y actos de las autoridades.</summary>
public sealed class BuzonTributarioJob
{
    private readonly ServicioBuzonTributario _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Both services arrive only through the constructor, and the job keeps no other state.
    /// </summary>
    public BuzonTributarioJob(ServicioBuzonTributario servicio, ServicioIntentosPortalSat intentos)
    {
        _servicio = servicio;
        _intentos = intentos;
    }

    /// <summary>
    /// Revisa, una tras otra, las empresas que hoy no se han revisado: a cada una le crea un intento automático
    /// y lo corre aquí mismo; se detiene si el portal responde su página de error en la entrada en empresas
    /// seguidas.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in await _servicio.EmpresasPorRevisarAsync(ct))
        {
            var intentoId = await _intentos.EnCandadoAsync(async () => await _servicio.DebeRevisarseAsync(empresaId, ct)
                ? await _intentos.CrearIntentoAsync(empresaId, _servicio.Tipo, OrigenLote.Automatico, EstadoIntentoPortalSat.Pendiente, ct)
                : (int?)null, ct);
            if (intentoId is null) continue;

            if (await _intentos.CorrerAutomaticoAsync(_servicio, intentoId.Value, corte, ct))
                return;
        }
    }
}
