using DescargaXML.Core.Actualizaciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// El servicio del Actualizador detenido (instalador): el mismo evento que ya
/// se anuncia en /Actualizaciones, ahora también en la cabecera, que es por donde entra el
/// contador.
///
/// Deja de serlo sola en cuanto el estado no es Detenido.
/// </summary>
public sealed class FuenteServicioActualizador : IFuenteInstalacion
{
    /// <summary>
    /// This refers to the Clave constant below, which the detected item also uses, so the scanner
    /// recognizes it on the next pass.
    /// </summary>
    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
        [ (TipoPendiente.ServicioActualizadorDetenido, Clave) ];

    public const string Clave = "Servicio";
    public const string Enlace = "/Actualizaciones";

    public const string Motivo =
        "El servicio Control Agent Actualizador está detenido: las actualizaciones no se "
        + "aplicarán. Inícialo en Servicios de Windows o reinicia el servidor.";

    private readonly ILectorServicioActualizador _lector;

    public FuenteServicioActualizador(ILectorServicioActualizador lector) => _lector = lector;

    /// <summary>
    /// The state is read synchronously and wrapped in a completed task. Every state other than
    /// Detenido, including unknown ones, yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(
        DateOnly hoyMexico, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<PendienteInstalacionDetectado>>(
            _lector.Leer() == EstadoServicioActualizador.Detenido
                ? [
                    new PendienteInstalacionDetectado(
                        TipoPendiente.ServicioActualizadorDetenido, Clave,
                        SeveridadPendiente.Alta, Motivo, Enlace)
                  ]
                : []);
}
