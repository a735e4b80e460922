using DescargaXML.Core.Actualizaciones;
using DescargaXML.Core.Dominio;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Http;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Versiones disponibles de Control Agent que aún no se han aplicado. La de seguridad se aplica
/// sola en la ventana de instalación (2:00–5:00 hora del servidor) y merece atención alta; la
/// opcional no y basta con mostrarla.
/// Sin conexión con el servidor de actualizaciones la evaluación se interrumpe con un error.
/// </summary>
public sealed class FuenteActualizaciones : IFuenteInstalacion
{
    public const string Enlace = "/Actualizaciones";

    private readonly IConsultaActualizaciones _consulta;

    /// <summary>
    /// One key with object key "*", while each detected pending uses "Actualizacion:{version}".
    /// </summary>
    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
        [(TipoPendiente.ActualizacionDisponible, "*")];

    public FuenteActualizaciones(IConsultaActualizaciones consulta) => _consulta = consulta;

    public async Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(DateOnly hoyMexico, CancellationToken ct)
    {
        // Licencia, relay, "la versión que tiene ya no se actualiza solo": nada de eso se puede
        // arreglar desde el Portal, así que no se reporta como pendiente.
        var respuesta = await _consulta.ConsultarAsync(ct);
        switch (respuesta.Estado)
        {
            // Throwing here makes the job log an interrupted installation evaluation instead of
            // silently reporting no pendings.
            case EstadoConsulta.SinConexion:
                throw new InvalidOperationException(
                    "No se pudo contactar al servidor de actualizaciones de PELTERIO; revisa la conexión a internet del servidor.");

            // A missing or rejected license yields no pendings and no error.
            case EstadoConsulta.SinLicencia:
            case EstadoConsulta.Rechazada:
                return [];
        }

        var consulta = respuesta.Respuesta;
        // A null body, an expired license or a required full installer also yields nothing.
        if (consulta is null || consulta.Motivo == "LicenciaVencida" || consulta.RequiereInstaladorCompleto)
            return [];

        // Versiones superadas (otra revisión más nueva también pendiente debajo de ellas) no se
        // reportan: resolver la más nueva resuelve el pendiente viejo.
        var pendientes = new List<PendienteInstalacionDetectado>();
        foreach (var v in consulta.Disponibles.Where(v => v.Estado != EstadoActualizacion.Superada))
        {
            // The arm order matters. A security version that is being applied, failed or was
            // withdrawn gets that text, not the 2:00–5:00 one.
            var (severidad, descripcion) = v.Estado switch
            {
                // Aplicándose ("Instalando ahora"): Media mientras corre, no un defecto de verdad.
                EstadoActualizacion.Aplicando => (SeveridadPendiente.Media,
                    $"Control Agent {v.Version} se está aplicando."),

                // No se aplicó y reintentará (fallo transitorio) o hubo que retirarla: el cliente
                // puede estar en uno u otro lado y el texto debe ser verdad en los dos.
                EstadoActualizacion.Fallida or EstadoActualizacion.Revertida =>
                    (SeveridadPendiente.Alta,
                    $"La actualización a Control Agent {v.Version} no se aplicó{(LimpiarError(v.Error) is string error ? ": " + error : "")}. " +
                    "Revisa Actualizaciones."),

                _ when v.Tipo == TipoVersion.Critica =>
                    (SeveridadPendiente.Alta,
                    $"Control Agent {v.Version} se aplicará sola entre las 2:00 y las 5:00, hora del servidor."),

                _ => (SeveridadPendiente.Media,
                    $"Control Agent {v.Version} está disponible; puedes aplicarla cuando quieras desde Actualizaciones.")
            };

            // One pending per version, so two pending versions give two entries with distinct
            // keys.
            pendientes.Add(new(TipoPendiente.ActualizacionDisponible, $"Actualizacion:{v.Version}",
                severidad, descripcion, Enlace));
        }

        return pendientes;
    }

    /// <summary>
    /// El error viene con un prefijo que el cliente le pone solo: aventarlo a la frase daría una
    /// oración descompuesta.
    /// </summary>
    private static string? LimpiarError(string? error)
    {
        // The regex strips only a leading run of lowercase ASCII letters and hyphens followed by a
        // colon. For example, "verificacion-disco: sin espacio." becomes "sin espacio". Trailing
        // periods are trimmed because the sentence adds its own.
        if (string.IsNullOrWhiteSpace(error))
            return null;
        // El motivo viene como "verificacion-disco: ..." u otras claves internas: se quita solo el
        // prefijo con el separador ": " y lo que reste se muestra tal cual (ya es técnico corto).
        var limpio = System.Text.RegularExpressions.Regex
            .Replace(error, @"^[a-z-]+:\s*", "").TrimEnd('.', ' ');
        // An error that was only a prefix yields null, so the sentence ends at "no se aplicó".
        return string.IsNullOrWhiteSpace(limpio) ? null : limpio;
    }
}
