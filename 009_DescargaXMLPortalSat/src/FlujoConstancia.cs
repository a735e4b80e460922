using DescargaXML.Core.PortalSat;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// La constancia de situación fiscal: tras iniciar sesión con e.firma se abre el generador de la
/// constancia, se pulsa «Generar Constancia» y se recoge el PDF, llegue como respuesta o como descarga.
/// </summary>
internal static class FlujoConstancia
{
    private const string UrlEntrada = "https://wwwmat.sat.gob.mx/app/seg/faces/pages/lanzador.jsf"
        + "?url=/operacion/43824/genera-tu-constancia-de-situacion-fiscal&tipoLogeo=c&target=principal"
        + "&hostServer=https://wwwmat.sat.gob.mx";

    /// <summary>Fragmento de la URL del marco (o página) del generador de la constancia.</summary>
    private const string FragmentoGenerador = "IdcGeneraConstancia";

    private static readonly string[] SelectoresBoton =
    [
        "button:has-text(\"Generar Constancia\")", "input[value*=\"Generar Constancia\" i]", "a:has-text(\"Generar Constancia\")",
    ];

    /// <summary>Espera máxima por el PDF tras pulsar el botón.</summary>
    private const int EsperaPdfMs = 90_000;

    public static async Task<ResultadoConstancia> EjecutarAsync(IBrowserContext contexto, IPage pagina,
        string password, Func<Task> iniciarSesion, Action<int> fijarPaso, int esperaRegresoMs, CancellationToken ct)
    {
        // El PDF puede llegar como respuesta del marco o como descarga; vale el primero.
        var pdf = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        contexto.Response += async (_, r) =>
        {
            try
            {
                if (pdf.Task.IsCompleted || !r.Ok) return;
                if (r.Request.ResourceType is "image" or "stylesheet" or "font" or "script" or "media") return;
                var cuerpo = await r.BodyAsync();
                if (FlujoBuzonTributario.EmpiezaConPdf(cuerpo)) pdf.TrySetResult(cuerpo);
            }
            catch { /* cuerpo no disponible o página cerrada */ }
        };
        void AlDescargar(object? _, IDownload descarga) => _ = LeerDescargaAsync(descarga, pdf);
        foreach (var abierta in contexto.Pages) abierta.Download += AlDescargar;
        contexto.Page += (_, nueva) => nueva.Download += AlDescargar;

        fijarPaso(1);
        var fallaCarga = await FlujoDeclaraciones.CargarEntradaAsync(contexto, pagina, UrlEntrada, ct);
        if (fallaCarga != null)
            return ResultadoConstancia.Fallo(1, ClientePortalSat.SanearYRecortar(fallaCarga, password));

        await iniciarSesion();

        fijarPaso(4);
        var limite = DateTime.UtcNow.AddMilliseconds(esperaRegresoMs);
        IFrame? marco = null;
        while (marco is null && DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            marco = contexto.Pages.Where(p => !p.IsClosed).SelectMany(p => p.Frames).ToList()
                .FirstOrDefault(f => f.Url.Contains(FragmentoGenerador, StringComparison.OrdinalIgnoreCase));
            if (marco is null) await Task.Delay(500, ct);
        }
        if (marco is null)
        {
            var causa = await ClientePortalSat.TextosDeErrorAsync(contexto);
            var mensaje = $"No se llegó al generador de la constancia en {esperaRegresoMs / 1000} s (¿e.firma rechazada?).";
            if (causa.Length > 0) mensaje += " Mensaje del SAT: " + causa;
            return ResultadoConstancia.Fallo(4, ClientePortalSat.SanearYRecortar(mensaje, password));
        }

        fijarPaso(5);
        var boton = await BuscarBotonAsync(marco, esperaRegresoMs, ct);
        if (boton is null)
            return ResultadoConstancia.Fallo(5, $"El generador de la constancia no mostró el botón «Generar Constancia» en {esperaRegresoMs / 1000} s.");
        // Sólo se pulsa un botón que diga lo que se espera y nada vetado.
        var texto = (await boton.EvaluateAsync<string>("e => e.innerText || e.value || ''") ?? "").Trim();
        if (AyudasDeclaraciones.TextoProhibido(texto))
            return ResultadoConstancia.Fallo(5, $"El botón dice \"{texto}\" y está vetado; no se pulsa.");
        await boton.ClickAsync(new LocatorClickOptions { Timeout = 15_000 });

        byte[] bytes;
        try { bytes = await pdf.Task.WaitAsync(TimeSpan.FromMilliseconds(EsperaPdfMs), ct); }
        catch (TimeoutException)
        {
            var causa = await ClientePortalSat.TextosDeErrorAsync(contexto);
            var mensaje = $"El SAT no entregó la constancia en {EsperaPdfMs / 1000} s.";
            if (causa.Length > 0) mensaje += " Mensaje del SAT: " + causa;
            return ResultadoConstancia.Fallo(5, ClientePortalSat.SanearYRecortar(mensaje, password));
        }
        fijarPaso(6);
        var normalizado = ValidadorPdf.Normalizar(bytes);
        return normalizado is null
            ? ResultadoConstancia.Fallo(6, "El SAT no entregó un PDF válido.")
            : ResultadoConstancia.Ok(normalizado);
    }

    private static async Task<ILocator?> BuscarBotonAsync(IFrame marco, int esperaMs, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(esperaMs);
        do
        {
            ct.ThrowIfCancellationRequested();
            foreach (var selector in SelectoresBoton)
            {
                try
                {
                    var loc = marco.Locator(selector).First;
                    if (await loc.CountAsync() > 0) return loc;
                }
                catch (PlaywrightException) { }
            }
            await Task.Delay(500, ct);
        }
        while (DateTime.UtcNow < limite);
        return null;
    }

    private static async Task LeerDescargaAsync(IDownload descarga, TaskCompletionSource<byte[]> pdf)
    {
        try
        {
            await using var flujo = await descarga.CreateReadStreamAsync();
            if (flujo is null) return;
            using var memoria = new MemoryStream();
            await flujo.CopyToAsync(memoria);
            var bytes = memoria.ToArray();
            if (FlujoBuzonTributario.EmpiezaConPdf(bytes)) pdf.TrySetResult(bytes);
        }
        catch { /* descarga cancelada o navegador cerrado */ }
    }
}
