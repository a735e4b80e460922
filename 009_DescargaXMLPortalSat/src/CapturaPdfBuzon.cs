using System.Runtime.CompilerServices;
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>Excepción interna del paso 4: el buzón rechazó la e.firma con una leyenda.</summary>
internal sealed class VetoBuzonException(string mensaje) : Exception(mensaje);

/// <summary>
/// Captura el PDF que el buzón entrega como descarga tras el acuse.
/// <para>
/// Se suscribe a las respuestas del contexto (<c>Context.Response</c>) y se queda con aquéllas
/// cuyo cuerpo empieza por <c>%PDF</c>. Imágenes, hojas de estilo, fuentes, scripts y medios se
/// descartan sin leer el cuerpo.
/// </para>
/// <para>
/// Cada petición se asocia a la generación vigente al pedirse. Sólo se conserva un PDF cuya
/// generación coincide con la actual.
/// </para>
/// </summary>
internal sealed class CapturaPdfBuzon
{
    /// <summary>
    /// Guards both _generacion and _pdfs. The Response handler reads the generation from
    /// Playwright's event thread while Limpiar may run elsewhere.
    /// </summary>
    private readonly object _bloqueo = new();
    private readonly List<(int Generacion, byte[] Pdf)> _pdfs = [];
    /// <summary>
    /// Keyed by the request object, so an entry goes away with its request and never needs removing
    /// by hand.
    /// </summary>
    private readonly ConditionalWeakTable<IRequest, object> _generacionDePeticion = new();
    private int _generacion;
    internal int Generacion { get { lock (_bloqueo) { return _generacion; } } }

    /// <summary>
    /// Abre una generación nueva y descarta los PDF capturados. Un cuerpo de una generación
    /// anterior que llegue tarde ya no se guarda.
    /// </summary>
    public void Limpiar()
    {
        lock (_bloqueo)
        {
            _generacion++;
            _pdfs.Clear();
        }
    }

    public void AlPedir(object remitente, IRequest peticion)
    {
        // A request reported again takes the newest generation. Any error is swallowed so the
        // event handler never throws back into Playwright.
        try { lock (_bloqueo) { _generacionDePeticion.AddOrUpdate(peticion, _generacion); } } catch { }
    }

    public void AlResponder(object remitente, IResponse respuesta)
    {
        int generacion;
        lock (_bloqueo) { generacion = _generacion; }
        // Not awaited, so a slow body never holds up the event. The generation read at arrival is
        // only a fallback for requests that were never registered.
        _ = GuardarAsync(respuesta, generacion);
    }

    private async Task GuardarAsync(IResponse r, int generacionAlLlegar)
    {
        try
        {
            if (!r.Ok) { return; }
            var tipo = r.Request.ResourceType;
            // These types are dropped before BodyAsync, so their bodies are never fetched.
            if (tipo is "image" or "stylesheet" or "font" or "script" or "media") { return; }
            // Vale la generación registrada para la petición; si no se registró, la del momento
            // en que llegó la respuesta.
            var generacion = _generacionDePeticion.TryGetValue(r.Request, out var gObj) && gObj is int g0 ? g0 : generacionAlLlegar;

            var cuerpo = await r.BodyAsync();
            if (!FlujoBuzonTributario.EmpiezaConPdf(cuerpo)) { return; }
            Agregar(generacion, cuerpo);
        }
        catch { }
    }

    internal void Agregar(int generacion, byte[] cuerpo)
    {
        lock (_bloqueo)
        {
            // A late body from a generation that Limpiar already closed is dropped here. This is
            // what keeps stale PDFs out of _pdfs.
            if (generacion == _generacion) { _pdfs.Add((generacion, cuerpo)); }
        }
    }

    public byte[]? Primero()
    {
        // Null when nothing has been captured since the last Limpiar.
        lock (_bloqueo) { return _pdfs.Where(p => p.Generacion == _generacion).Select(p => p.Pdf).FirstOrDefault(); }
    }
}
