/*
 * Builds the final summary from the shared wizard state after the run: a message, a URL to open,
 * warnings and detail lines. Uninstall reads ResultadoDesinstalacion and lists what was kept.
 * Every other action reads e.Resultado and lists correction texts and backup locations. All values
 * are computed once in the constructor.
 */
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Resultado de la instalación, reparación o restablecimiento.</summary>
public sealed class ListoViewModel : PantallaBase
{
    public ListoViewModel(EstadoAsistente e, IServiciosVentana ui, string rutaRegistro, string versionTexto)
    {
        RutaRegistro = rutaRegistro;
        var r = e.Resultado;
        Url = r?.Url ?? "";
        // Uninstall has no URL to open, so the open button is hidden for it alone.
        MostrarAbrir = e.Accion != AccionAsistente.Desinstalar;
        if (e.Accion == AccionAsistente.Desinstalar)
        {
            var d = e.ResultadoDesinstalacion;
            // Covers three outcomes: no result recorded, entry removed, or partial removal where
            // the entry was left so the user can retry.
            Mensaje = d is null
                ? "No pude confirmar qué se quitó. Revisa los avisos; si Control Agent sigue en " +
                  "Aplicaciones instaladas, reintenta."
                : d.EntradaQuitada
                    ? "Control Agent se desinstaló."
                    : "Se quitó lo que se pudo. Revisa los avisos: Control Agent sigue en " +
                      "Aplicaciones instaladas para que reintentes.";
            Detalles = d?.Conservado.ToList() ?? new List<string>();
            // Uninstall failures and run warnings are merged, and Distinct makes a failure that
            // was also reported as a warning appear only once.
            Avisos = (d?.Fallas ?? Array.Empty<string>()).Concat(e.AvisosEjecucion).Distinct().ToList();
            MostrarConservado = Detalles.Count > 0;
        }
        else
        {
            // Order matters here. Restablecer and CorregirLlave match before the Responde check,
            // so they always get their own message. For install, update and repair, a service that
            // does not respond takes precedence over the success text.
            Mensaje = e.Accion switch
            {
                AccionAsistente.Restablecer => $"La contraseña de '{e.UsuarioInicial}' cambió. " +
                                               "Sus sesiones abiertas se cerraron.",
                AccionAsistente.CorregirLlave => "La llave maestra de este servidor quedó corregida.",
                _ when !r.Responde => "Se terminaron los pasos, pero Control Agent no respondió " +
                                      "todavía. Revisa los avisos.",
                AccionAsistente.Actualizar => $"Control Agent {versionTexto} está funcionando.",
                AccionAsistente.Reparar => "Control Agent quedó reparado y está funcionando.",
                _ => "Control Agent quedó instalado y está funcionando.",
            };
            Avisos = e.AvisosEjecucion.ToList();
            var detalles = new List<string>();
            if (e.ResultadoCorreccion is { } correccion)
            {
                // For a key correction, its result texts come first among the details, ahead of
                // any backup or previous-version paths.
                detalles.AddRange(EjecucionCorreccionLlave.TextosResultado(correccion));
            }
            if (r.Respaldo is { } respaldoBase) detalles.Add($"Respaldo de la base: {respaldoBase}");
            if (r.CarpetaAnterior is { } carpetaAnterior) detalles.Add($"Versión anterior: {carpetaAnterior}");
            Detalles = detalles;
            MostrarConservado = false;
        }
        AbrirComando = new Comando(() => ui.AbrirUrl(Url));
    }

    public override string Titulo => "Listo";

    public override string TextoSiguiente => "Cerrar";

    public string Mensaje { get; }

    public string Url { get; }

    public bool MostrarAbrir { get; }

    public IReadOnlyList<string> Avisos { get; }

    public IReadOnlyList<string> Detalles { get; }

    public bool MostrarConservado { get; }

    public string RutaRegistro { get; }

    public Comando AbrirComando { get; }
}
