/*
 * Keeps, under one lock, a short trail of masked navigation URLs and the latest body of each
 * classified visor response, for other code to read or wait on. AlResponder is meant to be
 * attached as a Playwright response handler. It starts a background save that classifies the
 * response, reads its body and stores it, replacing the earlier body of that kind. The Esperar
 * methods poll every 500 ms until the matching JSON is present or the time runs out. They return
 * normally on timeout, so callers still have to check the property for null.
 */
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>Captura lo que responde el visor SAT: el rastro de navegación y los JSON
/// de sesión, de periodos y de RFC ampliado.</summary>
internal sealed class CapturaVisor
{
    public volatile bool VisitoNomina;

    public void AnotarNavegacion(string url)
    {
        string antes = DiagnosticoPortal.EnmascararUrl(url);
        // A URL that masks to an empty string is not recorded.
        if (antes.Length == 0) return;
        lock (_bloqueo)
        {
            // Consecutive repeats are collapsed, so a page that reloads the same masked URL adds
            // one entry.
            if (_rastro.Count > 0 && _rastro[^1] == antes) return;
            _rastro.Add(antes);
            // Only the newest 25 entries are kept; the 26th add drops the oldest.
            if (_rastro.Count > 25) _rastro.RemoveAt(0);
        }
    }

    public void ReiniciarRastro() { lock (_bloqueo) _rastro.Clear(); }

    public string Rastro()
    {
        lock (_bloqueo) return string.Join(" > ", _rastro);
    }

    // Cada respuesta nueva sobreescribe la anterior del mismo tipo.
    private readonly object _bloqueo = new();
    private readonly List<string> _rastro = [];
    private string? _sessionData, _periodos, _rfcAmpliado;
    public string? JsonPeriodos { get { lock (_bloqueo) return _periodos; } }
    public string? JsonRfcAmpliado { get { lock (_bloqueo) return _rfcAmpliado; } }
    public string? UrlLogOut { get { lock (_bloqueo) return AyudasVisorSat.UrlLogOutDe(_sessionData); } }

    public void AlResponder(object? remitente, IResponse respuesta) => _ = GuardarAsync(respuesta);

    private async Task GuardarAsync(IResponse r)
    {
        try
        {
            var tipo = AyudasVisorSat.Clasificar(r.Url, r.Request.Method);
            // Unclassified or non-2xx responses are ignored and leave any earlier capture in
            // place.
            if (tipo == RespuestaVisor.Ninguna || !r.Ok) return;
            string cuerpo = await r.TextAsync();
            if (string.IsNullOrWhiteSpace(cuerpo)) return;
            lock (_bloqueo)
            {
                if (tipo == RespuestaVisor.SessionData) _sessionData = cuerpo;
                else if (tipo == RespuestaVisor.Periodos) _periodos = cuerpo;
                else _rfcAmpliado = cuerpo;
            }
        }
        catch { }
    }

    // Esperas con límite explícito: terminan en cuanto llega la captura.
    public Task EsperarRolesAsync(int ms, CancellationToken ct)
        => EsperarAsync(() => JsonRfcAmpliado is null, ms, ct);

    public Task EsperarPeriodosAsync(int ms, CancellationToken ct)
        => EsperarAsync(() => JsonPeriodos is null, ms, ct);

    private static async Task EsperarAsync(Func<bool> falta, int ms, CancellationToken ct)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        // If ms ≤ 0 the loop never runs; ms 3000 means at most about six 500 ms rounds, then a
        // normal return.
        while (DateTime.UtcNow < limite && falta()) { ct.ThrowIfCancellationRequested(); await Task.Delay(500, ct); }
    }
}
