/*
 * Builds one licence notice email as both an HTML body and a plain-text body from the same
 * subject, heading and detail, chosen by the notice key. The HTML is written in a fixed order of
 * HtmlCorreo calls, from opening to closing the frame, and both bodies are returned together with
 * the detail in a MensajeCorreo.
 */
using System.Text;
using DescargaXML.Core.Avisos;
using DescargaXML.Core.PortalSat;
using Pelterio.Licencias.Cliente.Estado;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Texto y HTML del aviso de licencia por correo. La fecha del aviso sale de
/// <see cref="TextosAvisos"/> y el marco HTML de <see cref="HtmlCorreo"/>.
/// </summary>
public static class PlantillaAvisoLicencia
{
    public static MensajeCorreo Mensaje(string clave, EstadoLicenciaActual e,
        string para, string nombre, string url, DateTime ahoraUtc)
    {
        var datos = e.Datos;
        var vence = EvaluadorLicencia.FechaMexico(datos?.VenceEl);
        // With no days remaining the text shows "0". The grace message compares this exact string,
        // so only "1" takes the singular "día".
        var dias = e.DiasRestantes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0";

        // Keys "30", "7" and "G" have their own wording. Any other key, "B" included, falls to the
        // final case, which announces the block for the next day.
        var (asunto, encabezado, detalle) = clave switch
        {
            "30" => ($"Tu licencia de Control Agent vence el {vence}",
                     "Tu licencia vence pronto",
                     $"La licencia de Control Agent vence el {vence}. Contacta a Servicios Nimbo para renovarla."),
            "7" => ($"Tu licencia de Control Agent vence en menos de 7 días ({vence})",
                    "Tu licencia vence esta semana",
                    $"La licencia de Control Agent vence el {vence}. Contacta a Servicios Nimbo para renovarla."),
            "G" => ("Control Agent está en periodo de gracia",
                    "Periodo de gracia",
                    $"{e.Mensaje} Control Agent sigue funcionando {dias} {(dias == "1" ? "día" : "días")} más; " +
                    "después se bloquea. Contacta a Servicios Nimbo."),
            _ => ("Control Agent se bloquea mañana",
                  "Se bloquea mañana",
                  $"{e.Mensaje} Si no se resuelve, Control Agent se bloquea en menos de un día. Contacta a Servicios Nimbo."),
        };

        // Only "B" uses the red colours in the notice box; every other key, including unknown
        // ones, gets amber.
        var bloqueo = clave is "B";
        var ligaLicencia = $"{url.TrimEnd('/')}/Licencia";
        // The heading date is the Mexico-time calendar day of ahoraUtc, not the UTC day.
        var fecha = TextosAvisos.FechaLarga(DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahoraUtc)));
        var cliente = e.Datos?.Cliente ?? "";

        var html = new StringBuilder();
        HtmlCorreo.Abrir(html, asunto, detalle);
        HtmlCorreo.Encabezado(html, fecha);
        HtmlCorreo.AbrirCuerpo(html);
        HtmlCorreo.Saludo(html, nombre, cliente, encabezado);
        HtmlCorreo.Aviso(html,
            bloqueo ? "#FDE2E2" : "#FEF3C7", bloqueo ? "#7F1D1D" : "#78350F",
            HtmlCorreo.E(detalle));
        HtmlCorreo.Boton(html, "Ver la licencia", ligaLicencia);
        HtmlCorreo.CerrarCuerpo(html);

        var marcado = "<p style=\"margin:0 0 6px\">Este aviso llega a los administradores de Control Agent.</p>"
                     + HtmlCorreo.Marcado();
        HtmlCorreo.Pie(html, marcado);
        HtmlCorreo.Cerrar(html);

        // The plain-text body uses CRLF line endings and repeats the heading, client, detail and
        // link from the HTML version.
        var texto = new StringBuilder()
            .Append("Control Agent · ").Append(fecha).Append("\r\n\r\n")
            .Append(encabezado).Append("\r\n").Append(cliente).Append("\r\n\r\n")
            .Append(detalle).Append("\r\n\r\n")
            .Append("Ver la licencia: ").Append(ligaLicencia).Append("\r\n\r\n")
            .Append("--\r\nEste aviso llega a los administradores de Control Agent.\r\n")
            .Append("Control Agent · Control fiscal para despachos y empresas.\r\n");

        return new MensajeCorreo(para, nombre, asunto, html.ToString(), texto.ToString(), detalle);
    }
}
