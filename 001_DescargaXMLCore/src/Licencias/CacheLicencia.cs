using System.Diagnostics;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Mantiene el estado de la licencia en memoria durante <see cref="Duracion"/>.
///
/// Tiene estado mutable compartido, así que todo acceso pasa por el candado. Por omisión el
/// tiempo se mide con un cronómetro propio; se puede inyectar otra fuente de tiempo.
/// </summary>
public sealed class CacheLicencia
{
    /// <summary>
    /// Tiempo que se da por bueno el estado guardado.
    /// </summary>
    public static readonly TimeSpan Duracion = TimeSpan.FromMinutes(1);

    private readonly object _candado = new();
    private readonly Func<TimeSpan> _fuente;
    /// <summary>
    /// Null means nothing stored or invalidated. Caduca lies on _fuente's timeline, not on the wall
    /// clock.
    /// </summary>
    private (EstadoLicenciaActual Estado, TimeSpan Caduca)? _valor;

    public CacheLicencia(Func<TimeSpan>? fuente = null)
    {
        if (fuente is null)
        {
            // Stopwatch is monotonic, so changes to the system clock neither extend nor shorten
            // the minute.
            var cronometro = Stopwatch.StartNew();
            _fuente = () => cronometro.Elapsed;
        }
        else
        {
            _fuente = fuente;
        }
    }

    public EstadoLicenciaActual? Obtener()
    {
        // Expired entries are not cleared, only not returned. At exactly Caduca the result is
        // already null.
        lock (_candado)
            return _valor is { Caduca: var caduca } && _fuente() < caduca ? _valor.Value.Estado : null;
    }

    public void Guardar(EstadoLicenciaActual estado)
    {
        // Every Guardar restarts the full minute from now.
        lock (_candado)
            _valor = (estado, _fuente() + Duracion);
    }

    public void Invalidar()
    {
        lock (_candado)
            _valor = null;
    }
}
