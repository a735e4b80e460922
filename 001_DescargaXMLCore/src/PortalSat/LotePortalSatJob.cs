using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Ejecuta un lote de intentos del portal, uno por uno. Solo atiende los que siguen «pendientes» y corta el
/// recorrido cuando el portal responde su página de error en la entrada en empresas seguidas; los restantes
/// quedan como no intentados.
/// </summary>
public sealed class LotePortalSatJob
{
    private readonly AppDbContext _db;
    private readonly IntentoPortalSatJob _intento;
    private readonly ServicioIntentosPortalSat _intentos;

    public LotePortalSatJob(AppDbContext db, IntentoPortalSatJob intento, ServicioIntentosPortalSat intentos)
    {
        _db = db; _intento = intento; _intentos = intentos;
    }

    [Hangfire.Queue("portal-sat")]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(int[] intentoIds, CancellationToken ct)
    {
        // One tracker serves the whole batch, so entry errors are counted across consecutive
        // companies.
        CorteErroresEntrada corte = new();
        for (int n = 0; n < intentoIds.Length; n++)
        {
            int id = intentoIds[n];
            // Ids that are no longer pending, including repeats already run, are skipped without
            // consulting the cut.
            if (!await _db.IntentosPortalSat.AnyAsync(i => i.Id == id && i.Estado == EstadoIntentoPortalSat.Pendiente, ct))
                continue;

            // Cancellation exceptions propagate and end the batch. Other failures mark only this
            // attempt and the loop continues.
            try
            {
                await _intento.EjecutarAsync(id, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Una excepción de la infraestructura deja el intento sin marcar: se marca como fallido y se sigue
                // con el resto del lote.
                await _intentos.MarcarFallidoInesperadoAsync(id, ex, ct);
            }

            // The cut is checked even after an unexpected failure. Only the ids after position n
            // are marked, then the job ends.
            if (await _intentos.DebeCortarTrasAsync(id, corte, ct))
            {
                await _intentos.MarcarNoIntentadosAsync(intentoIds.Skip(n + 1),
                    "No se intentó: el portal del SAT respondió su página de error en la entrada en 2 empresas seguidas; vuelve a intentarlo más tarde.", ct);
                return;
            }
        }
    }
}
