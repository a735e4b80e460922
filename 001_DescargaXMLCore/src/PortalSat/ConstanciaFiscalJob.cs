using DescargaXML.Core.Dominio;
using Hangfire;

namespace DescargaXML.Core.PortalSat;

/// <summary>Tarea de constancias de situación fiscal.</summary>
public sealed class ConstanciaFiscalJob
{
    private readonly ServicioConstancias _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Only stores the constancias and attempts services; the constructor does no other work.
    /// </summary>
    public ConstanciaFiscalJob(ServicioConstancias servicio, ServicioIntentosPortalSat intentos)
    {
        _servicio = servicio;
        _intentos = intentos;
    }

    /// <summary>
    /// A cada empresa a la que le falta la constancia del mes le crea un intento automático y lo corre aquí
    /// mismo, una tras otra. Si el portal responde su página de error en la entrada en empresas seguidas,
    /// la corrida se detiene y las demás esperan la siguiente.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in await _servicio.EmpresasPorIntentarAsync(ct))
        {
            // Se vuelve a preguntar dentro del candado: pudo llegar la constancia o un intento manual.
            var intentoId = await _intentos.EnCandadoAsync(async () => await _servicio.DebeIntentarseAsync(empresaId, ct)
                ? await _intentos.CrearIntentoAsync(empresaId, _servicio.Tipo, OrigenLote.Automatico, EstadoIntentoPortalSat.Pendiente, ct)
                : (int?)null, ct);
            if (intentoId is null) continue;

            if (await _intentos.CorrerAutomaticoAsync(_servicio, intentoId.Value, corte, ct))
                return;
        }
    }
}
