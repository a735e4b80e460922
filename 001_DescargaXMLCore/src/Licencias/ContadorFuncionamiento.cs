using System.Diagnostics;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Cuenta el tiempo de proceso, no el calendario. La fuente es el reloj
/// monotónico <see cref="Stopwatch"/>, que no salta con el ajuste de hora del
/// sistema, a diferencia de <see cref="DateTime.UtcNow"/>.
/// <c>TomarTranscurrido</c> entrega el tiempo transcurrido desde la muestra
/// anterior. Nunca entrega un valor negativo: el mínimo es
/// <see cref="TimeSpan.Zero"/>.
/// </summary>
public sealed class ContadorFuncionamiento
{
    private readonly Func<TimeSpan> _fuente;
    private TimeSpan _marca;
    private readonly object _candado = new();

    /// <param name="fuente">Fuente de tiempo. Si es nula, se usa un
    /// <see cref="Stopwatch"/> propio. Las pruebas pueden inyectar una
    /// fuente controlada.</param>
    public ContadorFuncionamiento(Func<TimeSpan>? fuente = null)
    {
        if (fuente == null)
        {
            var cronometro = Stopwatch.StartNew();
            _fuente = () => cronometro.Elapsed;
        }
        else
        {
            _fuente = fuente;
        }

        // The first mark is taken here, so the first TomarTranscurrido reports the time since
        // construction.
        _marca = _fuente();
    }

    /// <summary>
    /// Avanza la marca e informa lo transcurrido desde la anterior. Nunca
    /// informa un valor negativo.
    /// </summary>
    public TimeSpan TomarTranscurrido()
    {
        // Reading the source and moving the mark happen together, so two concurrent callers never
        // count the same interval twice.
        lock (_candado)
        {
            var ahora = _fuente();
            var delta = ahora - _marca;
            _marca = ahora;
            // A source that goes back, say from 5 s to 3 s, yields Zero. The mark still moves to 3
            // s.
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }
    }
}
