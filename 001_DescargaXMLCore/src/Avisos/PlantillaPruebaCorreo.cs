/*
 * Builds the test message for the alerts mail from the send settings, the recipient and a few
 * counts. It first turns the UTC time into Mexico time and prepares four fixed texts (detalle,
 * envio, faltan, pedido). It then writes the same content twice: an HTML body through HtmlCorreo
 * calls that must run from opening to closing, and a plain-text body joined with CRLF. Both
 * bodies, the subject and detalle go into one MensajeCorreo.
 */
using System.Globalization;
using System.Text;
using DescargaXML.Core.Correo;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// El correo de «mandar prueba»: confirma que la configuración sale, dice por qué servidor, a qué
/// hora salen los avisos y cuántos usuarios activos no los recibirán por no tener correo.
/// </summary>
public static class PlantillaPruebaCorreo
{
    /// <summary>
    /// CRLF line break, used only in the plain-text body.
    /// </summary>
    private const string Salto = "\r\n";

    public static MensajeCorreo Mensaje(DatosCorreo datos, string para, string nombre, string solicitadoPor,
        DateTime ahoraUtc, int horaAvisos, int sinCorreo, int usuariosTotales)
    {
        // The date and hour printed in the message are Mexico time, not UTC.
        var local = HoraMexico.DesdeUtc(ahoraUtc);
        var fecha = TextosAvisos.FechaLarga(DateOnly.FromDateTime(local));
        var hora = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        const string asunto = "Prueba del correo de avisos";
        var detalle = $"El correo de avisos quedó bien configurado: este mensaje salió por {datos.Servidor}:{datos.Puerto.ToString(CultureInfo.InvariantCulture)} desde {datos.Remitente}.";
        // The hour is padded to two digits: horaAvisos 7 gives "07:00" and 18 gives "18:00".
        var envio = $"Los resúmenes de avisos salen los días hábiles a las {horaAvisos.ToString("00", CultureInfo.InvariantCulture)}:00 (hora de México).";
        // Zero users without mail picks the all-covered sentence; otherwise sinCorreo 3 and
        // usuariosTotales 20 give "3 de 20 usuarios activos no tienen correo y no recibirán
        // avisos."
        var faltan = sinCorreo == 0
            ? $"Los {usuariosTotales.ToString(CultureInfo.InvariantCulture)} usuarios activos tienen correo."
            : $"{sinCorreo.ToString(CultureInfo.InvariantCulture)} de {usuariosTotales.ToString(CultureInfo.InvariantCulture)} usuarios activos no tienen correo y no recibirán avisos.";
        var pedido = $"Prueba pedida por {solicitadoPor} el {fecha} a las {hora}.";

        var html = new StringBuilder();
        // Abrir comes first and Cerrar last, and the body calls sit between AbrirCuerpo and
        // CerrarCuerpo, so reordering these calls changes how the HTML nests.
        HtmlCorreo.Abrir(html, asunto, detalle);
        HtmlCorreo.Encabezado(html, fecha);
        HtmlCorreo.AbrirCuerpo(html);
        HtmlCorreo.Saludo(html, nombre, detalle);
        // envio and faltan each go through HtmlCorreo.E on their own, and the <br> is added
        // outside those calls so the two sentences show on separate lines.
        HtmlCorreo.Aviso(html, "#EAF3FC", "#124F8A", HtmlCorreo.E(envio) + "<br>" + HtmlCorreo.E(faltan));
        HtmlCorreo.Boton(html, "Cambiar mis avisos", EnlacesAvisos.MisAvisos(datos.UrlPublica));
        HtmlCorreo.CerrarCuerpo(html);
        HtmlCorreo.Pie(html, $"<p style=\"margin:0 0 6px\">{HtmlCorreo.E(pedido)}</p>{HtmlCorreo.Marcado()}");
        HtmlCorreo.Cerrar(html);

        // Plain-text copy of the same content, with the link written out in full because plain
        // text has no button.
        var texto = new StringBuilder()
            .Append(fecha).Append(Salto).Append(Salto)
            .Append(detalle).Append(Salto).Append(Salto)
            .Append(envio).Append(Salto)
            .Append(faltan).Append(Salto).Append(Salto)
            .Append("Cambiar mis avisos: ").Append(EnlacesAvisos.MisAvisos(datos.UrlPublica)).Append(Salto).Append(Salto)
            .Append("--").Append(Salto)
            .Append(pedido).Append(Salto);

        // detalle is passed again as the last field, besides appearing inside both bodies.
        return new MensajeCorreo(para, nombre, asunto, html.ToString(), texto.ToString(), detalle);
    }
}
