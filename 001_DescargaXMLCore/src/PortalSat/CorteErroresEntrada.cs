using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Decisión sobre dejar de pedir: dos fallos de entrada consecutivos cortan
/// el pedido para revisión.
/// </summary>
public sealed class CorteErroresEntrada
{
    /// <summary>Fallos de entrada consecutivos registrados.</summary>
    public int Consecutivos { get; private set; }

    /// <summary>
    /// Aplica el resultado del intento. <c>true</c> señala corte: el
    /// llamante pone el pedido en revisión y detiene el ciclo. Reinicia la
    /// racha cualquier resultado que no sea un fallido de entrada.
    /// </summary>
    public bool Registrar(EstadoIntentoPortalSat estado, string? mensaje)
    {
        // Only a failed attempt whose message counts as a login error extends the streak; a
        // success or any other failure resets it to zero.
        if (estado == EstadoIntentoPortalSat.Fallido
            && ServicioIntentosPortalSat.EsErrorDeEntrada(mensaje))
            Consecutivos++;
        else
            Consecutivos = 0;
        // Uses >= rather than ==, so every further login error after the second also returns true.
        return Consecutivos >= 2;
    }
}
