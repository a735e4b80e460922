using System.Text.Json;
using DescargaXML.Core.PortalSat;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// La opinión de cumplimiento: tras iniciar sesión con e.firma se espera la respuesta
/// del SAT con la opinión completa y se lee.
/// </summary>
internal static class FlujoOpinion
{
    private const string UrlOpinion = "https://ptsc32d.clouda.sat.gob.mx/?/reporteOpinion32DContribuyente";

    /// <summary>Fragmento de la URL de la respuesta que trae la opinión completa.</summary>
    private const string FragmentoRespuesta = "/RespuestaCompleta/ObtenerRespuestaCompletaPdf";

    /// <summary>Espera máxima por la respuesta, una vez de regreso en la opinión.</summary>
    private const int EsperaRespuestaMs = 90_000;

    public static async Task<ResultadoOpinion> EjecutarAsync(IBrowserContext contexto, IPage pagina,
        string password, Func<Task> iniciarSesion, Action<int> fijarPaso, int esperaRegresoMs, CancellationToken ct)
    {
        // Continuations run asynchronously so the awaiting flow never resumes inside the event
        // handler.
        var respuesta = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before navigating so a response that arrives during the login is
        // not missed. The first OK match settles the task and later ones are ignored.
        contexto.Response += async (_, r) =>
        {
            try
            {
                if (respuesta.Task.IsCompleted) return;
                if (!r.Url.Contains(FragmentoRespuesta, StringComparison.OrdinalIgnoreCase)) return;
                if (!r.Ok) return;
                respuesta.TrySetResult(await r.TextAsync());
            }
            catch { /* la página pudo cerrarse */ }
        };

        fijarPaso(1);
        await pagina.GotoAsync(UrlOpinion, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        await iniciarSesion();

        fijarPaso(4);
        var limite = DateTime.UtcNow.AddMilliseconds(esperaRegresoMs);
        // Cuenta como regreso la respuesta ya recibida o una pestaña de vuelta en el host de la opinión.
        var regreso = false;
        while (DateTime.UtcNow < limite && !regreso)
        {
            ct.ThrowIfCancellationRequested();
            // A tab counts only if its host starts with ptsc32d and its URL holds "#/"; an already
            // received response also counts.
            regreso = respuesta.Task.IsCompleted
                || contexto.Pages.Any(p => Uri.TryCreate(p.Url, UriKind.Absolute, out var u)
                    && u.Host.StartsWith("ptsc32d", StringComparison.OrdinalIgnoreCase) && p.Url.Contains("#/"));
            if (!regreso) await Task.Delay(500, ct);
        }
        if (!regreso)
        {
            // Que no regrese a su página es, casi siempre, que la e.firma no se validó:
            // el visor lo dice, y sin ese dato la falla se lee como un tiempo agotado.
            var causa = await ClientePortalSat.TextosDeErrorAsync(contexto);
            // Integer division: 45 500 ms reads as "45 s".
            var mensaje = $"No se regresó a la opinión en {esperaRegresoMs / 1000} s (¿e.firma rechazada?).";
            if (causa.Length > 0) mensaje += " Mensaje del SAT: " + causa;
            return ResultadoOpinion.Fallo(4, ClientePortalSat.SanearYRecortar(mensaje, password));
        }

        fijarPaso(5);
        string cuerpo;
        // After 90 s WaitAsync throws TimeoutException, reported as step 5; cancellation is not
        // caught and propagates.
        try { cuerpo = await respuesta.Task.WaitAsync(TimeSpan.FromMilliseconds(EsperaRespuestaMs), ct); }
        catch (TimeoutException)
            { return ResultadoOpinion.Fallo(5, $"El SAT no entregó la opinión en {EsperaRespuestaMs / 1000} s."); }
        fijarPaso(6);
        return LectorRespuestaOpinion.Leer(cuerpo);
    }
}
