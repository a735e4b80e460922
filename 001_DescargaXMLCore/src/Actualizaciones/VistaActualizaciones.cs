/*
 * Turns an update query result and the updater service state into the texts and flags shown on the
 * Updates page. Desde picks a service label first. For no license, no connection or a rejection it
 * returns an empty row list with a single message. Otherwise it builds one row per version that is
 * not yet applied through Fila, then adds the page notices. DeCopia reuses Desde with procesarJobs
 * false, then replaces the message and clears the reason. As a result, no row in a test copy can
 * be applied.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Http;

namespace DescargaXML.Core.Actualizaciones;

/// <summary>Una versión disponible, ya con el lenguaje de la página (sin tipos del cliente genérico).</summary>
public sealed record FilaActualizacion(
    string Version,
    string Tipo,
    string? Notas,
    string Estado,
    string? Error,
    string? Aviso,
    bool PuedeAplicar);

/// <summary>
/// La vista de la página Actualizaciones. Se construye igual en vivo y en la copia de prueba;
/// cuando es la copia lleva un mensaje y ningún motivo de aplicación.
/// </summary>
public sealed record VistaActualizaciones(
    string Instalada,
    string Servicio,
    string? Mensaje,
    IReadOnlyList<FilaActualizacion> Filas,
    string? MotivoSinAplicar)
{
    public const string MensajeSinLicencia = "Activa la licencia de Control Agent para recibir actualizaciones.";

    public const string MensajeVencida =
        "Tu licencia venció: Control Agent no recibe actualizaciones hasta que la renueves.";

    public const string MensajeInstaladorCompleto =
        "Esta versión se actualiza con el instalador completo (Instalar.exe). Pide el paquete a PELTERIO.";

    public const string MensajeAlDia = "Control Agent está al día.";

    public const string AvisoCritica = "Se aplica sola entre las 2:00 y las 5:00, hora del servidor.";

    public const string AvisoAprobada = "Aprobada: empieza a aplicarse en un minuto, o al terminar la descarga en curso.";

    public const string MensajeCopiaDePrueba =
        "Esta es una copia de prueba: aquí no se aplican actualizaciones.";

    /// <summary>Vista de la copia de prueba: sin licencia, sin tocar el servidor, sin avisos de aplicación.</summary>
    public static VistaActualizaciones DeCopia(string instalada, EstadoServicioActualizador servicio)
        => Desde(new ConsultaActualizaciones(EstadoConsulta.SinLicencia, null, null), instalada, servicio, false)
            with { Mensaje = MensajeCopiaDePrueba, MotivoSinAplicar = null };

    public static VistaActualizaciones Desde(
        ConsultaActualizaciones consulta,
        string instalada,
        EstadoServicioActualizador servicio,
        bool procesarJobs)
    {
        // Any state other than stopped or running, including an unrecognised one, gets the
        // not-installed text with the install hint.
        string servicioTexto = servicio switch
        {
            EstadoServicioActualizador.Detenido => "Detenido: las actualizaciones no se aplicarán hasta que se inicie.",
            EstadoServicioActualizador.Corriendo => "Corriendo",
            _ => "No instalado: corre Instalar.exe 2.0 (Reparar) para instalarlo.",
        };
        // Set only when jobs are not processed, so the test-copy text also serves as the reason
        // nothing can be applied.
        string? motivo = procesarJobs ? null : MensajeCopiaDePrueba;

        // The ready state, and any value not listed here, falls through to building rows from the
        // response.
        switch (consulta.Estado)
        {
            case EstadoConsulta.SinLicencia:
                return new VistaActualizaciones(instalada, servicioTexto, MensajeSinLicencia, [], motivo);
            case EstadoConsulta.SinConexion:
                return new VistaActualizaciones(instalada, servicioTexto, ServicioActualizacionesAgente.MensajeSinRed, [], motivo);
            case EstadoConsulta.Rechazada:
                return new VistaActualizaciones(instalada, servicioTexto, consulta.Error, [], motivo);
        }

        // A state that falls through without a response is shown the same way as a lost
        // connection.
        RespuestaConsulta? respuesta = consulta.Respuesta;
        if (respuesta is null)
        {
            return new VistaActualizaciones(instalada, servicioTexto, ServicioActualizacionesAgente.MensajeSinRed, [], motivo);
        }

        // Installed versions are never listed.
        List<FilaActualizacion> filas =
        [
            .. respuesta.Disponibles
                .Where(v => v.Estado is not EstadoActualizacion.Aplicada)
                .Select(v => Fila(v, respuesta.Destino, servicio, procesarJobs)),
        ];

        List<string> mensajes = [];
        // Exact string comparison. An expired licence adds its notice but still lists rows.
        if (respuesta.Motivo == "LicenciaVencida")
        {
            mensajes.Add(MensajeVencida);
        }

        if (respuesta.RequiereInstaladorCompleto)
        {
            mensajes.Add(MensajeInstaladorCompleto);
        }

        // "Up to date" appears only when there are no rows and no other notice. For example, an
        // expired licence with zero rows shows only the expiry notice.
        if (filas.Count == 0 && mensajes.Count == 0)
        {
            mensajes.Add(MensajeAlDia);
        }

        // Notices are joined with single spaces into one string. Expired plus full installer gives
        // two sentences, and an empty list gives null.
        return new VistaActualizaciones(
            instalada,
            servicioTexto,
            mensajes.Count == 0 ? null : string.Join(" ", mensajes),
            filas,
            motivo);
    }

    private static FilaActualizacion Fila(VersionDisponible v, DestinoActualizacion? destino, EstadoServicioActualizador servicio, bool procesarJobs)
    {
        // The when clause covers both Pendiente and Disponible, so the critical-window notice
        // appears only on pending or available versions that are critical.
        string? aviso = v.Estado switch
        {
            EstadoActualizacion.Aprobada => AvisoAprobada,
            EstadoActualizacion.Pendiente or EstadoActualizacion.Disponible when v.Tipo == TipoVersion.Critica => AvisoCritica,
            _ => null,
        };

        // The `is` pattern binds before &&. A failed or reverted version is retryable only when it
        // is the server's current target. A null destino makes the comparison false.
        bool reintentable = v.Estado is EstadoActualizacion.Fallida or EstadoActualizacion.Revertida
            && destino?.Version == v.Version;
        // Every condition must hold. For example, an available version with the service stopped,
        // or any version when jobs are off, cannot be applied.
        bool puedeAplicar = procesarJobs
            && servicio == EstadoServicioActualizador.Corriendo
            && (v.Estado is EstadoActualizacion.Pendiente or EstadoActualizacion.Disponible || reintentable);

        return new FilaActualizacion(
            v.Version,
            v.Tipo == TipoVersion.Critica ? "Crítica" : "Opcional",
            v.Notas,
            TextoEstado(v.Estado),
            v.Error,
            aviso,
            puedeAplicar);
    }

    /// <summary>
    /// Failed and reverted share one label, and any other state, including Aplicada, falls to the
    /// generic text.
    /// </summary>
    private static string TextoEstado(EstadoActualizacion estado) => estado switch
    {
        EstadoActualizacion.Pendiente => "Pendiente",
        EstadoActualizacion.Disponible => "Disponible",
        EstadoActualizacion.Aprobada => "Aprobada",
        EstadoActualizacion.Aplicando => "Aplicándose",
        EstadoActualizacion.Fallida => "No se aplicó",
        EstadoActualizacion.Revertida => "No se aplicó",
        _ => "Sin información",
    };
}
