using System.Globalization;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Convierte el resumen de un día en los textos que van al correo y a la
/// pantalla de configuración. Solo redacta: qué va en cada renglón se
/// decidió antes.
/// </summary>
public static class TextosAvisos
{
    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so this array must start with domingo.
    /// </summary>
    private static readonly string[] Dias =
    { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };

    private static readonly string[] MesesCortos =
    { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };

    private static readonly string[] Meses =
    { "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre" };

    /// <summary>
    /// Invariant culture keeps the digits independent of the server's culture. Only exactly 1 is
    /// singular, so 0 gives "0 días".
    /// </summary>
    public static string Plural(int n, string uno, string varios) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? uno : varios);

    public static string FechaLarga(DateOnly d)
    {
        var dia = Dias[(int)d.DayOfWeek];
        // Only the first letter of the weekday is capitalized. Meses is indexed by Month - 1
        // because Month runs 1 to 12.
        return $"{char.ToUpperInvariant(dia[0])}{dia.Substring(1)} {d.Day} de {Meses[d.Month - 1]} de {d.Year}";
    }

    public static string FechaCorta(DateOnly d) =>
        $"{d.Day} {MesesCortos[d.Month - 1]} {d.Year}";

    private static string DiaMes(DateOnly d) =>
        $"{Dias[(int)d.DayOfWeek]} {d.Day} {MesesCortos[d.Month - 1]}";

    public static string Severidad(SeveridadPendiente s) => s switch
    {
        SeveridadPendiente.Media => "Media",
        SeveridadPendiente.Alta => "Alta",
        _ => "Baja",
    };

    public static string Frecuencia(FrecuenciaAvisos f) => f switch
    {
        FrecuenciaAvisos.Diario => "Diario",
        FrecuenciaAvisos.LunesMiercolesViernes => "Lunes, miércoles y viernes",
        FrecuenciaAvisos.Semanal => "Semanal (lunes)",
        _ => "Nunca",
    };

    /// <summary>
    /// Junta los niveles elegidos en un solo texto.
    /// </summary>
    public static string Niveles(bool baja, bool media) =>
        baja && media ? "Baja, Media y Alta"
        : media ? "Media y Alta"
        : baja ? "Baja y Alta"
        : "Alta";

    /// <summary>
    /// Si un renglón ya llegó o pasó de su fecha de vencimiento.
    /// </summary>
    public static bool Tarde(RenglonAviso x, DateOnly hoy) =>
        x.Vencimiento is { } venc && venc <= hoy;

    /// <summary>
    /// Frase corta que ubica el pendiente en el tiempo: cuándo se detectó
    /// (en los nuevos) o cuánto falta o pasó de su vencimiento.
    /// </summary>
    public static string Relativo(RenglonAviso x, DateOnly hoy, bool enNuevos)
    {
        // El momento de la detección vive en UTC: se pasa a la hora de
        // México antes de compararlo con el día de hoy.
        if (enNuevos)
        {
            var detectado = DateOnly.FromDateTime(DescargaXML.Core.PortalSat.HoraMexico.DesdeUtc(x.PrimeraVezUtc));
            // A result of 2 to 6 shows the weekday name. A result of 7 or more, or a negative one
            // (detected after hoy), shows the day and short month instead.
            var dias = hoy.DayNumber - detectado.DayNumber;
            if (dias == 0) return "detectado hoy";
            if (dias == 1) return "detectado ayer";
            if (dias > 1 && dias < 7) return "detectado el " + Dias[(int)detectado.DayOfWeek];
            return $"detectado el {detectado.Day} {MesesCortos[detectado.Month - 1]}";
        }

        // A row with no due date gets an empty phrase.
        if (x.Vencimiento is not DateOnly venc) return "";

        // For a due date 3 days before hoy, d = -3 and the text is "hace 3 días". For the day
        // after, it is "en 1 día".
        var d = venc.DayNumber - hoy.DayNumber;
        if (d == 0) return "hoy";
        if (d < 0) return "hace " + Plural(-d, "día", "días");
        return "en " + Plural(d, "día", "días");
    }

    /// <summary>
    /// Asunto del correo o cabecera de la pantalla. Solo lo que hubo;
    /// "Tus pendientes del ...: nada urgente" cuando no hay nada.
    /// </summary>
    public static string Asunto(ResumenAvisos r)
    {
        // The weekly subject names a single reason, in this priority: overdue, then today plus
        // upcoming, then the administrator's unassigned items, the supervisor's team, and finally
        // the installation.
        if (r.Tipo == TipoEnvioAviso.SoloAltos)
        {
            string altos;
            if (r.Vencidos > 0)
                altos = "Pendientes altos de la semana: " + Plural(r.Vencidos, "vencido", "vencidos");
            else if (r.VencenHoy + r.Proximos > 0)
                altos = $"{"Pendientes altos de la semana"}: {r.VencenHoy + r.Proximos} por atender";
            else if (r.Rol == RolUsuario.Administrador && r.AltosSinResponsable > 0)
                altos = "Pendientes altos de la semana: " + Plural(r.AltosSinResponsable, "alto", "altos") + " sin responsable";
            else if (r.Rol == RolUsuario.Supervisor && r.TotalEquipo > 0)
                altos = "Pendientes altos de la semana · tu equipo: " + Plural(r.TotalEquipo, "alto", "altos");
            else if (r.Instalacion.Count > 0)
                altos = "Pendientes altos de la semana: " + Plural(r.Instalacion.Count, "de la instalación", "de la instalación");
            else
                altos = "Pendientes altos de la semana: 0 por atender";

            return Limpio(altos);
        }

        var partes = new List<string>();
        if (r.Vencidos > 0) partes.Add(Plural(r.Vencidos, "vencido", "vencidos"));
        if (r.VencenHoy > 0) partes.Add($"{r.VencenHoy} {(r.VencenHoy == 1 ? "vence" : "vencen")} hoy");
        // Upcoming items appear only when nothing is overdue or due today. New items appear only
        // when none of those three exist.
        if (partes.Count == 0 && r.Proximos > 0)
            partes.Add($"{r.Proximos} en los próximos 7 días");
        if (partes.Count == 0 && r.Nuevos > 0)
            partes.Add(Plural(r.Nuevos, "nuevo", "nuevos"));

        // Sin nada propio, el asunto arranca por los altos sin responsable.
        if (partes.Count == 0 && r.Rol == RolUsuario.Administrador && r.AltosSinResponsable > 0)
            return Limpio($"Pendientes del {DiaMes(r.Hoy)}: {Plural(r.AltosSinResponsable, "alto", "altos")} sin responsable");

        // Si solo hubo pendientes de la instalación, el asunto los nombra.
        if (partes.Count == 0 && r.Instalacion.Count > 0
            && r.AltosSinResponsable == 0 && r.EquipoVencidos == 0)
            return Limpio("Pendientes del " + DiaMes(r.Hoy) + ": " + Plural(r.Instalacion.Count, "de la instalación", "de la instalación"));

        var asunto = "Tus pendientes del " + DiaMes(r.Hoy) + ": " +
            (partes.Count == 0 ? "nada urgente" : string.Join(", ", partes));

        // The team's overdue count is appended even to "nada urgente".
        if (r.EquipoVencidos > 0)
            asunto = asunto + " · tu equipo: " + Plural(r.EquipoVencidos, "vencido", "vencidos");

        return Limpio(asunto);
    }

    /// <summary>
    /// El renglón más urgente, o el primero de las demás secciones si no
    /// hay nada por vencer, para la vista previa de la pantalla.
    /// </summary>
    public static string VistaPrevia(ResumenAvisos r)
    {
        RenglonAviso? mejor = null;

        // The rows are concatenated in section order: vencidos, hoy, proximos.
        var prioridad = new[] { "vencidos", "hoy", "proximos" }
            .SelectMany(c => r.Secciones.Where(s => s.Clave == c).SelectMany(s => s.Renglones))
            .ToList();

        // Highest severity wins. Ties keep the earlier position, so an overdue row beats an
        // equally severe upcoming one.
        if (prioridad.Count > 0)
            mejor = prioridad
                .Select((x, i) => (x, i))
                .OrderByDescending(t => (int)t.x.Severidad)
                .ThenBy(t => t.i)
                .First().x;
        else
            foreach (var clave in new[] { "equipo", "sin", "nuevos" })
            {
                // Rows nested in groups count in these sections, and the first row found ends the
                // search.
                mejor = r.Secciones.Where(s => s.Clave == clave)
                    .SelectMany(s => s.Renglones.Concat(s.Grupos.SelectMany(g => g.Renglones)))
                    .FirstOrDefault();
                if (mejor is not null) break;
            }

        if (mejor is null)
            return r.Instalacion.Count > 0 ? Limpio(r.Instalacion.First().Motivo) : "";

        var vista = mejor.Descripcion + " de " + mejor.RazonSocial;
        // PendientesDistintos includes the row shown, so 4 reads "y 3 más".
        if (r.PendientesDistintos > 1)
            vista += $", y {r.PendientesDistintos - 1} más por atender.";
        return Limpio(vista);
    }

    /// <summary>
    /// Cambia los saltos de renglón por espacios y acota el largo a 200.
    /// El asunto de un correo no admite un salto de renglón a la mitad.
    /// </summary>
    private static string Limpio(string s)
    {
        var t = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Line breaks are replaced first, then the text is cut at 200 characters, which may split
        // a word.
        return t.Length > 200 ? t.Substring(0, 200) : t;
    }
}
