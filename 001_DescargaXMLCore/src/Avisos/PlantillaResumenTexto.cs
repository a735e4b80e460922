/*
 * Builds the plain-text alternative of the summary email in the same order as
 * PlantillaResumenHtml.Html: header and greeting, notices, installation items, counters, pending
 * link, sections and footer. It calls Intro and AdminSinPropios from the HTML template, so both
 * versions agree on the opening sentence and on the admin case. The other conditions and texts are
 * repeated here and must be changed together with the HTML ones. Everything is appended to one
 * StringBuilder with CRLF line ends.
 */
using System.Globalization;
using System.Text;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>La contraparte en texto de <see cref="PlantillaResumenHtml"/>: mismas secciones, sin adornos.</summary>
public static class PlantillaResumenTexto
{
    // Un correo es de texto plano y los clientes viejos no entienden \n a solas.
    private const string Salto = "\r\n";

    public static string Texto(ResumenAvisos r, string url)
    {
        var sb = new StringBuilder();

        sb.Append("Control Agent · ").Append(TextosAvisos.FechaLarga(r.Hoy)).Append(Salto).Append(Salto);
        // The greeting uses only the first word of the name. A null, empty or all-space name gives
        // a plain "Hola", and a two-word name with extra spaces still yields just its first word.
        var partes = (r.Nombre ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var primero = partes.Length > 0 ? partes[0] : null;
        sb.Append(primero is null ? "Hola" : $"Hola, {primero}").Append(Salto);
        sb.Append(PlantillaResumenHtml.Intro(r)).Append(Salto).Append(Salto);

        // This is the same notice as in the HTML version, without the strong tags.
        if (r.Tipo == TipoEnvioAviso.SoloAltos)
        {
            var texto = r.Frecuencia == FrecuenciaAvisos.Nunca
                ? "Tus avisos están en Nunca. Los pendientes de severidad alta te llegan de todos modos cada lunes."
                : "Hoy no te toca resumen. Los pendientes de severidad alta te llegan de todos modos cada lunes.";
            sb.Append(texto).Append(Salto).Append(Salto);
        }

        // This mirrors the HTML notice, with the Asignar link written as a label followed by the
        // bare URL.
        if (r.Rol == RolUsuario.Administrador && r.ClientesSinResponsable > 0)
        {
            var c = r.ClientesSinResponsable;
            var n = r.PendientesSinResponsable;
            sb.Append(c == 1
                    ? "1 cliente no tiene contador asignado"
                    : c.ToString(CultureInfo.InvariantCulture) + " clientes no tienen contador asignado")
                .Append(", así que ")
                .Append(n == 1
                    ? "su pendiente no le llega"
                    : "sus " + n.ToString(CultureInfo.InvariantCulture) + " pendientes no le llegan")
                .Append(" a nadie más. Asígnalos para que cada quien reciba los suyos.")
                .Append(Salto)
                .Append("Asignar clientes: ").Append(EnlacesAvisos.Asignar(url)).Append(Salto).Append(Salto);
        }

        if (r.Instalacion.Count > 0)
        {
            sb.Append("DE LA INSTALACIÓN (").Append(r.Instalacion.Count.ToString(CultureInfo.InvariantCulture)).Append(')').Append(Salto);
            foreach (var a in r.Instalacion)
            {
                // Base URL and Enlace are joined with the same slash trimming as in the HTML
                // version.
                sb.Append("- ").Append(a.Motivo).Append(": ").Append(url.TrimEnd('/')).Append(a.Enlace).Append(Salto);
            }

            sb.Append(Salto);
        }

        if (r.Tipo != TipoEnvioAviso.SoloAltos && r.Vencidos + r.VencenHoy + r.Proximos + r.Nuevos > 0)
        {
            // All four counts go on one line, under the same condition that guards Cifras in the
            // HTML version.
            sb.Append($"Vencidos: {r.Vencidos} · Vencen hoy: {r.VencenHoy} · Próximos 7 días: {r.Proximos} · Nuevos desde el último resumen: {r.Nuevos}")
              .Append(Salto).Append(Salto);
        }

        // This is the same three-part condition as the HTML button: it hides the link for the
        // admin without own clients and for the installation-only case.
        if (r.Tipo != TipoEnvioAviso.SoloAltos &&
            !PlantillaResumenHtml.AdminSinPropios(r) &&
            (r.ClientesPropios != 0 || !r.Secciones.All(s => s.Total == 0) || r.Instalacion.Count == 0))
        {
            sb.Append("Abrir mis pendientes: ").Append(EnlacesAvisos.MisPendientes(url)).Append(Salto).Append(Salto);
        }

        foreach (var s in r.Secciones.Where(s => s.Total > 0))
        {
            var enNuevos = s.Clave == "nuevos";
            sb.Append(s.Titulo.ToUpperInvariant()).Append(" (").Append(s.Total.ToString(CultureInfo.InvariantCulture)).Append(')').Append(Salto);
            foreach (var x in s.Renglones)
            {
                Renglon(sb, x, r.Hoy, enNuevos, url);
            }

            foreach (var g in s.Grupos)
            {
                sb.Append(Salto);
                // Group titles get the RFC and count only in the "sin" section and only when an
                // RFC is present, as in HTML.
                var titulo = s.Clave == "sin" && g.Rfc is not null
                    ? $"{g.Titulo} · {g.Rfc} · {g.Total.ToString(CultureInfo.InvariantCulture)}"
                    : g.Titulo;
                sb.Append(titulo).Append(Salto);
                foreach (var x in g.Renglones)
                {
                    Renglon(sb, x, r.Hoy, enNuevos, url);
                }
            }

            // The overflow math matches the HTML. For example, Total 12 with 8 rows drawn prints
            // "y 4 más".
            var mostrados = s.Renglones.Count + s.Grupos.Sum(g => g.Renglones.Count);
            if (s.Total > mostrados)
            {
                var sin = s.Clave == "sin" ? " sin responsable" : "";
                sb.Append($"y {(s.Total - mostrados).ToString(CultureInfo.InvariantCulture)} más{sin}. Ver en Despacho: {EnlacesAvisos.Despacho(url, s.Clave)}")
                  .Append(Salto);
            }

            sb.Append(Salto);
        }

        // El mismo texto que el pie del HTML.
        var configuracion = r.Frecuencia == FrecuenciaAvisos.Nunca
            ? "Nunca"
            : TextosAvisos.Frecuencia(r.Frecuencia) + " · " + TextosAvisos.Niveles(r.Baja, r.Media);

        // The footer starts with a "--" line and repeats the HTML footer sentence and both links
        // as bare URLs.
        sb.Append("--").Append(Salto)
          .Append($"Recibes este correo porque tus avisos están en {configuracion}. Los pendientes de severidad alta te llegan siempre, como mínimo los lunes.").Append(Salto)
          .Append("Cambiar mis avisos: ").Append(EnlacesAvisos.MisAvisos(url)).Append(Salto)
          .Append("Abrir Despacho: ").Append(EnlacesAvisos.MisPendientes(url)).Append(Salto)
          .Append("Control Agent · Control fiscal para despachos y empresas.").Append(Salto);

        return sb.ToString();
    }

    /// <summary>
    /// Writes "- [SEVERITY] description — company (RFC)". With a due date, the relative text
    /// follows in parentheses; without one, it follows a middle dot. The Atender link goes on an
    /// indented second line.
    /// </summary>
    private static void Renglon(StringBuilder sb, RenglonAviso x, DateOnly hoy, bool enNuevos, string url)
    {
        sb.Append("- [").Append(TextosAvisos.Severidad(x.Severidad).ToUpperInvariant()).Append("] ")
          .Append(x.Descripcion).Append(" — ").Append(x.RazonSocial).Append(" (").Append(x.Rfc).Append(')');

        var relativo = TextosAvisos.Relativo(x, hoy, enNuevos);
        if (x.Vencimiento is { } v)
        {
            sb.Append(" · vence ").Append(TextosAvisos.FechaCorta(v));
            sb.Append(relativo.Length > 0 ? " (" + relativo + ")" : "");
        }
        else if (relativo.Length > 0)
        {
            sb.Append(" · ").Append(relativo);
        }

        sb.Append(Salto);
        sb.Append("  Atender: ").Append(EnlacesAvisos.Atender(url, x)).Append(Salto);
    }
}
