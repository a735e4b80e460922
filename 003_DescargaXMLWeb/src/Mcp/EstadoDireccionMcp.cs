using Microsoft.Extensions.Primitives;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Dirección pública por la que responde el servidor MCP. Quien la cambia llama a
/// <see cref="Aplicar"/> y los interesados se enteran por los tokens de cambio.
/// </summary>
public sealed class EstadoDireccionMcp
{
    public DireccionMcp Actual => _actual;

    /// <summary>
    /// Avisa cuando cambia la URL pública.
    /// </summary>
    public Microsoft.Extensions.Primitives.IChangeToken TokenServidor() =>
        new Microsoft.Extensions.Primitives.CancellationChangeToken(_servidor.Token);

    /// <summary>
    /// Avisa cuando cambia la URL pública.
    /// </summary>
    public Microsoft.Extensions.Primitives.IChangeToken TokenValidacion() =>
        new Microsoft.Extensions.Primitives.CancellationChangeToken(_validacion.Token);

    /// <summary>
    /// Avisa cuando cambia la URL pública.
    /// </summary>
    public Microsoft.Extensions.Primitives.IChangeToken TokenRecurso() =>
        new Microsoft.Extensions.Primitives.CancellationChangeToken(_recurso.Token);

    /// <summary>
    /// Aplica la dirección. Si cambia la URL pública, avisa a todos los que escuchan los tokens
    /// de cambio.
    /// </summary>
    public void Aplicar(DireccionMcp nueva)
    {
        // Record equality compares both fields. An identical value returns without taking the
        // lock.
        if (nueva == _actual)
        {
            return;
        }

        lock (_candado)
        {
            var anterior = _actual;
            _actual = nueva;

            // A change only to Encendido updates Actual but fires no tokens.
            if (string.Equals(anterior.UrlPublica, nueva.UrlPublica, StringComparison.Ordinal))
            {
                return;
            }

            // Each change fires all three tokens. Change tokens are single-use, so listeners must
            // ask for a new one after firing.
            Avisar(ref _servidor);
            Avisar(ref _validacion);
            Avisar(ref _recurso);
        }
    }

    private static void Avisar(ref CancellationTokenSource fuente)
    {
        // The source is swapped before cancelling, so callbacks that request a new token get the
        // fresh source rather than the cancelled one.
        var anterior = Interlocked.Exchange(ref fuente, new CancellationTokenSource());
        anterior.Cancel();
    }

    private readonly object _candado = new();
    /// <summary>
    /// Volatile lets readers outside the lock see the latest record.
    /// </summary>
    private volatile DireccionMcp _actual = DireccionMcp.Sin;
    private CancellationTokenSource _servidor = new();
    private CancellationTokenSource _validacion = new();
    private CancellationTokenSource _recurso = new();
}

/// <summary>Estado de la dirección del servidor MCP y, si hay, la URL pública completa.</summary>
public sealed record DireccionMcp(bool Encendido, string? UrlPublica)
{
    public static readonly DireccionMcp Sin = new(false, null);

    /// <summary>
    /// An empty string counts as no address.
    /// </summary>
    public bool TieneDireccion => !string.IsNullOrEmpty(UrlPublica);

    /// <summary>
    /// La dirección del endpoint MCP: la URL pública con la ruta del transporte, <c>/mcp</c>.
    /// </summary>
    public string? UrlMcp => UrlPublica + "/mcp";

    public Uri? Emisor => TieneDireccion ? new Uri(UrlPublica + "/") : null;
    public string? UrlMetadatosRecurso => UrlPublica + "/.well-known/oauth-protected-resource/mcp";
}
