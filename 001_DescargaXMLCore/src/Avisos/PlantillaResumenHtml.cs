/*
 * Builds the HTML body of the summary email from a ResumenAvisos and a base URL. Html is the only
 * entry point. It opens the document through HtmlCorreo and writes the greeting from Intro. It
 * then appends notices, installation items, the four counters, the pending button and one block
 * per non-empty section, and closes with the footer from PieResumen. All private helpers append to
 * the one StringBuilder passed down, and each decides on its own whether to write anything, so a
 * part with no data adds no markup. Intro and AdminSinPropios are internal because
 * PlantillaResumenTexto calls them for the same wording and the same button rule.
 */
using System.Globalization;
using System.Text;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Resumen HTML que arma el correo. Las partes van en orden fijo y solo se arman
/// las que traen algo: los avisos, los de la instalación, las cifras y los pendientes.
/// </summary>
public static class PlantillaResumenHtml
{
    /// <summary>
    /// Font stack shared by the body text of the cells. It is inserted inside double-quoted style
    /// attributes, so it uses single quotes only.
    /// </summary>
    private const string Cuerpo = "font-family:Inter,'Segoe UI',Arial,sans-serif";

    /// <summary>
    /// Shorthand for HtmlCorreo.E. The helpers below pass names, RFCs, descriptions, labels and
    /// every href through it before inserting them into markup.
    /// </summary>
    private static string E(string s) => HtmlCorreo.E(s);

    /// <summary>
    /// The order of calls matters: Abrir, Encabezado and AbrirCuerpo must come before any content,
    /// and CerrarCuerpo, Pie and Cerrar after it, because each one appends to the same builder in
    /// sequence. The url argument is the base address that EnlacesAvisos and the installation links
    /// build on.
    /// </summary>
    public static string Html(ResumenAvisos r, string url)
    {
        var sb = new StringBuilder();

        HtmlCorreo.Abrir(sb, TextosAvisos.Asunto(r), TextosAvisos.VistaPrevia(r));
        HtmlCorreo.Encabezado(sb, TextosAvisos.FechaLarga(r.Hoy));
        HtmlCorreo.AbrirCuerpo(sb);

        HtmlCorreo.Saludo(sb, r.Nombre, Intro(r));

        Avisos(sb, r, url);
        Instalacion(sb, r, url);

        // The counters are skipped for the high-severity-only send and when all four are zero. For
        // example, 0 overdue, 0 today, 3 upcoming and 0 new sum to 3, so the row is drawn and
        // shows the zeros too.
        if (r.Tipo != TipoEnvioAviso.SoloAltos && r.Vencidos + r.VencenHoy + r.Proximos + r.Nuevos > 0)
        {
            Cifras(sb, r);
        }

        // Un admin sin clientes propios no tiene a dónde llevar a Despacho: su
        // bandeja está arriba, en su sección, y los botones "Atender" llevan a
        // cada pendiente.
        if (r.Tipo != TipoEnvioAviso.SoloAltos && !AdminSinPropios(r) &&
            (r.ClientesPropios != 0 || !r.Secciones.All(s => s.Total == 0) || r.Instalacion.Count == 0))
        {
            // Beyond the admin case, the button is also hidden when the user has no own clients,
            // every section is empty and there are installation items. That is the same case in
            // which Intro speaks only of installation notices. With no installation items either,
            // the button still shows.
            HtmlCorreo.Boton(sb, "Abrir mis pendientes", EnlacesAvisos.MisPendientes(url));
        }

        // Sections with a Total of zero are dropped here, so Seccion never draws an empty header.
        foreach (var s in r.Secciones.Where(s => s.Total > 0))
        {
            Seccion(sb, s, r, url);
        }

        sb.Append("""<div style="height:8px"></div>""");

        HtmlCorreo.CerrarCuerpo(sb);
        // The footer text comes from PieResumen, and the same wording is repeated in the
        // plain-text template.
        HtmlCorreo.Pie(sb, PieResumen(r, url));
        HtmlCorreo.Cerrar(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Html uses this to hide the button, Intro uses it to choose its sentence, and the plain-text
    /// template uses it for the same button decision.
    /// </summary>
    internal static bool AdminSinPropios(ResumenAvisos r)
        => r.Rol == RolUsuario.Administrador && r.ClientesPropios == 0;

    /// <summary>
    /// The first matching case wins, so the order of checks decides the text. For example, an
    /// administrator with no own clients, all sections empty and some installation items gets the
    /// installation sentence, not the no-owner one. A team name, when present, outranks the client
    /// count.
    /// </summary>
    internal static string Intro(ResumenAvisos r)
    {
        if (r.Tipo == TipoEnvioAviso.SoloAltos)
        {
            return "Tus pendientes de severidad alta de esta semana.";
        }

        if (r.ClientesPropios == 0 && r.Secciones.All(s => s.Total == 0) && r.Instalacion.Count > 0)
        {
            return "Hay avisos de la instalación que afectan a todas las empresas.";
        }

        if (AdminSinPropios(r))
        {
            return "No tienes pendientes a tu nombre. Esto es lo que no tiene responsable.";
        }

        if (!string.IsNullOrEmpty(r.NombreEquipo))
        {
            // Counts are formatted with InvariantCulture, as everywhere in this class. A team
            // named "Norte" with 4 people gives "(Norte, 4 personas)".
            return $"Tus pendientes y lo urgente de tu equipo ({r.NombreEquipo}, {r.PersonasEquipo.ToString(CultureInfo.InvariantCulture)} personas).";
        }

        if (r.ClientesPropios == 1)
        {
            return "Esto es lo que tienes por atender en tu cliente.";
        }

        // The plural form is used for any count other than 1. For example, 5 gives "tus 5
        // clientes".
        return $"Esto es lo que tienes por atender en tus {r.ClientesPropios.ToString(CultureInfo.InvariantCulture)} clientes.";
    }

    /// <summary>Los avisos que no traen pendiente: el de los días sin resumen y el de clientes sin responsable.</summary>
    private static void Avisos(StringBuilder sb, ResumenAvisos r, string url)
    {
        // ReglaEnvioAvisos.Calcular returns SoloAltos on Mondays when no summary is due, so this
        // notice explains why the mail arrived. Frequency Nunca gets its own wording; any other
        // frequency means today is not a summary day.
        if (r.Tipo == TipoEnvioAviso.SoloAltos)
        {
            var texto = r.Frecuencia == FrecuenciaAvisos.Nunca
                ? "Tus avisos están en <strong>Nunca</strong>. Los pendientes de severidad alta te llegan de todos modos cada lunes."
                : "Hoy no te toca resumen. Los pendientes de severidad alta te llegan de todos modos cada lunes.";
            HtmlCorreo.Aviso(sb, "#EAF3FC", "#124F8A", texto);
        }

        // Solo al administrador: es al único al que le sirve el dato y el único
        // que puede hacer algo.
        if (r.Rol == RolUsuario.Administrador && r.ClientesSinResponsable > 0)
        {
            var c = r.ClientesSinResponsable;
            // The client count and the pending count are each put into singular or plural
            // separately. For example, 1 client with 3 pending reads "1 cliente no tiene…, así que
            // sus 3 pendientes no le llegan".
            var clientes = c == 1
                ? "<strong>1 cliente no tiene contador asignado</strong>"
                : $"<strong>{c.ToString(CultureInfo.InvariantCulture)} clientes no tienen contador asignado</strong>";
            var n = r.PendientesSinResponsable;
            var pendientes = n.ToString(CultureInfo.InvariantCulture);
            // The sentence and the Asignar link share one notice box, separated by a <br>.
            var texto = $"{clientes}, así que {(r.PendientesSinResponsable == 1 ? "su pendiente no le llega" : "sus " + pendientes + " pendientes no le llegan")} a nadie más. Asígnalos para que cada quien reciba los suyos.<br>" +
                        $"""<a href="{E(EnlacesAvisos.Asignar(url))}" style="color:{"#124F8A"};font-weight:600">Asignar clientes →</a>""";
            HtmlCorreo.Aviso(sb, "#EAF3FC", "#124F8A", texto);
        }
    }

    /// <summary>
    /// Los de la instalación. Van en su propia sección porque su botón no lleva al
    /// cliente.
    /// </summary>
    private static void Instalacion(StringBuilder sb, ResumenAvisos r, string url)
    {
        // When there are no installation items, nothing is written, not even the header.
        if (r.Instalacion.Count == 0)
        {
            return;
        }

        sb.Append("""<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px">""");

        // The header row puts the title on the left and the item count on the right, in the same
        // style that Seccion uses for section headers.
        sb.Append($"""<tr><td style="border-bottom:2px solid {"#14202E"};padding-bottom:8px;{Cuerpo};font-size:12px;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:{"#5F6B7D"}">DE LA INSTALACIÓN</td>""");
        sb.Append($"""<td align="right" style="border-bottom:2px solid {"#14202E"};padding-bottom:8px;{Cuerpo};font-size:12px;font-weight:600;color:{"#5F6B7D"}">{r.Instalacion.Count.ToString(CultureInfo.InvariantCulture)}</td></tr>""");

        sb.Append("<tr><td colspan=\"2\">");

        foreach (var a in r.Instalacion)
        {
            // Severity chip colors come from ColoresSeveridad, so installation items match the
            // pending rows.
            var (fondo, color) = ColoresSeveridad(a.Severidad);

            sb.Append("""<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="border-bottom:1px solid #E1E6ED"><tr>""");
            sb.Append($"""<td width="54" valign="top" style="padding:11px 12px 11px 0"><div style="background:{fondo};color:{color};{Cuerpo};font-size:11px;font-weight:600;letter-spacing:.05em;text-align:center;border-radius:4px;padding:5px 0">{E(TextosAvisos.Severidad(a.Severidad).ToUpperInvariant())}</div></td>""");
            sb.Append($"""<td valign="top" style="padding:11px 12px 11px 0"><div style="{Cuerpo};font-size:15px;font-weight:600;line-height:1.35;color:{"#14202E"}">{E(a.Motivo)}</div></td>""");
            // Trailing slashes are trimmed from the base before Enlace is appended, so a base
            // ending in '/' and an Enlace starting with '/' join with a single slash, for example
            // "base/" + "/ruta" gives "base/ruta".
            sb.Append($"""<td align="right" valign="top" style="padding:11px 0;white-space:nowrap;font-family:Inter,'Segoe UI',Arial,sans-serif;font-size:13px"><div style="padding-top:4px"><a href="{E(url.TrimEnd('/') + a.Enlace)}" style="color:{"#1766B0"};font-weight:600;text-decoration:none">Ir →</a></div></td></tr></table>""");
        }

        sb.Append("</td></tr></table>");
    }

    private static void Cifras(StringBuilder sb, ResumenAvisos r)
    {
        sb.Append("""<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 20px"><tr>""");
        // Four cells of 25% each always form one row. The two urgent counts get a filled
        // background and no border; the other two get a border and no fill.
        Cifra(sb, r.Vencidos, "Vencidos", "#FDE2E2", "#7F1D1D", borde: false);
        Cifra(sb, r.VencenHoy, "Vencen hoy", "#FEF3C7", "#78350F", borde: false);
        Cifra(sb, r.Proximos, "Próximos 7 días", null, "#14202E", borde: true);
        Cifra(sb, r.Nuevos, "Nuevos desde el último resumen", null, "#14202E", borde: true);
        sb.Append("</tr></table>");
    }

    private static void Cifra(StringBuilder sb, int n, string etiqueta, string? fondo, string color, bool borde)
    {
        // A null fondo leaves out the background rule entirely instead of writing an empty value.
        var bg = fondo is null ? "" : $"background:{fondo};";
        var br = borde ? "border:1px solid #E1E6ED;" : "";

        // Las cuatro cifras en una sola fila.
        sb.Append($"""<td width="25%" valign="top" style="padding:0 4px"><table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0"><tr><td style="{bg}{br}border-radius:6px;padding:10px 12px">""");
        sb.Append($"""<div style="font-family:'Exo 2','Segoe UI',Arial,sans-serif;font-weight:700;font-size:24px;line-height:1.1;color:{color}">{n.ToString(CultureInfo.InvariantCulture)}</div>""");
        sb.Append($"""<div style="{Cuerpo};font-size:12px;color:{"#5F6B7D"}">{E(etiqueta)}</div></td></tr></table></td>""");
    }

    private static void Seccion(StringBuilder sb, SeccionAviso s, ResumenAvisos r, string url)
    {
        // The section key "nuevos" passes enNuevos to each row, which changes the relative text
        // and keeps rows from being styled as late. The key "sin" adds the RFC and count to group
        // titles and "sin responsable" to the overflow line.
        var enNuevos = s.Clave == "nuevos";

        sb.Append("""<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px">""");
        sb.Append($"""<tr><td style="border-bottom:2px solid {"#14202E"};padding-bottom:8px;{Cuerpo};font-size:12px;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:{"#5F6B7D"}">{E(s.Titulo.ToUpperInvariant())}</td>""");
        sb.Append($"""<td align="right" style="border-bottom:2px solid {"#14202E"};padding-bottom:8px;{Cuerpo};font-size:12px;font-weight:600;color:{"#5F6B7D"}">{s.Total.ToString(CultureInfo.InvariantCulture)}</td></tr>""");
        sb.Append("<tr><td colspan=\"2\">");

        // Loose rows are drawn first, then each group with its own title followed by its rows.
        foreach (var x in s.Renglones)
        {
            Renglon(sb, x, r.Hoy, enNuevos, url);
        }

        foreach (var g in s.Grupos)
        {
            // The title is enriched only in the "sin" section and only when the group has an RFC.
            // The group title and RFC go through E, while the span markup around them does not.
            var titulo = s.Clave == "sin" && g.Rfc is not null
                ? $"""{E(g.Titulo)} · <span style="{"font-family:'JetBrains Mono',Consolas,monospace"};font-size:12px">{E(g.Rfc)}</span> · {g.Total.ToString(CultureInfo.InvariantCulture)}"""
                : E(g.Titulo);
            sb.Append($"""<div style="margin:14px 0 4px;{Cuerpo};font-size:14px;font-weight:600;color:{"#14202E"}">{titulo}</div>""");

            foreach (var x in g.Renglones)
            {
                Renglon(sb, x, r.Hoy, enNuevos, url);
            }
        }

        // This counts the rows actually drawn, loose plus grouped. When Total is larger, the rest
        // are summed up with a link to Despacho. For example, Total 12 with 5 loose and 3 grouped
        // rows shows "y 4 más".
        var mostrados = s.Renglones.Count + s.Grupos.Sum(g => g.Renglones.Count);
        if (s.Total > mostrados)
        {
            var sin = s.Clave == "sin" ? " sin responsable" : "";
            sb.Append($"""<div style="padding:10px 0 0;{Cuerpo};font-size:14px;color:{"#5F6B7D"}">y {(s.Total - mostrados).ToString(CultureInfo.InvariantCulture)} más{sin} · <a href="{E(EnlacesAvisos.Despacho(url, s.Clave))}" style="color:{"#1766B0"};font-weight:600;text-decoration:none">Ver en Despacho →</a></div>""");
        }

        sb.Append("</td></tr></table>");
    }

    /// <summary>
    /// Media and Alta have their own colors; every other severity falls back to gray.
    /// </summary>
    private static (string Fondo, string Color) ColoresSeveridad(SeveridadPendiente s) => s switch
    {
        SeveridadPendiente.Media => ("#FEF3C7", "#78350F"),
        SeveridadPendiente.Alta => ("#FDE2E2", "#7F1D1D"),
        _ => ("#F4F6F9", "#5F6B7D")
    };

    private static void Renglon(StringBuilder sb, RenglonAviso x, DateOnly hoy, bool enNuevos, string url)
    {
        var (fondo, color) = ColoresSeveridad(x.Severidad);
        var relativo = TextosAvisos.Relativo(x, hoy, enNuevos);
        // tarde picks the bold red style for the relative text. It is always false in the
        // new-items section, whatever the date.
        var tarde = !enNuevos && TextosAvisos.Tarde(x, hoy);

        sb.Append("""<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="border-bottom:1px solid #E1E6ED"><tr>""");
        sb.Append($"""<td width="54" valign="top" style="padding:11px 12px 11px 0"><div style="background:{fondo};color:{color};{Cuerpo};font-size:11px;font-weight:600;letter-spacing:.05em;text-align:center;border-radius:4px;padding:5px 0">{E(TextosAvisos.Severidad(x.Severidad).ToUpperInvariant())}</div></td>""");
        sb.Append($"""<td valign="top" style="padding:11px 12px 11px 0"><div style="{Cuerpo};font-size:15px;font-weight:600;line-height:1.35;color:{"#14202E"}">{E(x.Descripcion)}</div>""");
        sb.Append($"""<div style="{Cuerpo};font-size:13px;color:{"#5F6B7D"}">{E(x.RazonSocial)} · <span style="{"font-family:'JetBrains Mono',Consolas,monospace"};font-size:12px">{E(x.Rfc)}</span></div></td>""");
        sb.Append("""<td align="right" valign="top" style="padding:11px 0;white-space:nowrap;font-family:Inter,'Segoe UI',Arial,sans-serif;font-size:13px">""");

        // The due date appears only when the row has one; the relative text can still appear
        // without it.
        if (x.Vencimiento is { } v)
        {
            sb.Append($"""<div style="color:{"#14202E"}">{E(TextosAvisos.FechaCorta(v))}</div>""");
        }

        // An empty relative string writes no div at all.
        if (relativo.Length > 0)
        {
            sb.Append(tarde
                ? $"""<div style="color:{"#7F1D1D"};font-weight:700">{E(relativo)}</div>"""
                : $"""<div style="color:{"#5F6B7D"}">{E(relativo)}</div>""");
        }

        sb.Append($"""<div style="padding-top:4px"><a href="{E(EnlacesAvisos.Atender(url, x))}" style="color:{"#1766B0"};font-weight:600;text-decoration:none">Atender →</a></div></td></tr></table>""");
    }

    private static string PieResumen(ResumenAvisos r, string url)
    {
        // Nunca is shown alone; otherwise the footer shows the frequency text, then " · ", then
        // the levels text built from Baja and Media.
        var configuracion = r.Frecuencia == FrecuenciaAvisos.Nunca
            ? "Nunca"
            : TextosAvisos.Frecuencia(r.Frecuencia) + " · " + TextosAvisos.Niveles(r.Baja, r.Media);

        var estilo = "color:#1766B0";
        // Both footer links come from EnlacesAvisos, and the output of HtmlCorreo.Marcado is
        // appended after the two paragraphs.
        return $"""<p style="margin:0 0 6px">Recibes este correo porque tus avisos están en <strong>{E(configuracion)}</strong>. Los pendientes de severidad alta te llegan siempre, como mínimo los lunes.</p><p style="margin:0 0 6px"><a href="{E(EnlacesAvisos.MisAvisos(url))}" style="{estilo}">Cambiar mis avisos</a> · <a href="{E(EnlacesAvisos.MisPendientes(url))}" style="{estilo}">Abrir Despacho</a></p>{HtmlCorreo.Marcado()}""";
    }
}
