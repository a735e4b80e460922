using DescargaXML.Core.Avisos;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.AspNetCore.Html;

namespace DescargaXML.Web.Pages.Despacho;

/// <summary>Formato de las filas de Pendientes (paginación 2026-05-15): severidad con etiqueta y dato, días vencidos pluralizados, antigüedad, contexto, y los nombres visibles de tipo/estado defendidos contra nulos (comentario de Interno). Función pura.</summary>
public static class VistaPendientes
{
    /// <summary>
    /// A null or unlisted severity falls to the "ok" style, not the neutral one that Baja uses.
    /// </summary>
    public static string ClaseSeveridad(SeveridadPendiente? s) => s switch { SeveridadPendiente.Alta => "dx-estado-error", SeveridadPendiente.Media => "dx-estado-alerta", SeveridadPendiente.Baja => "dx-estado-neutro", _ => "dx-estado-ok" };

    /// <summary>Nunca muestra un vacío si la severidad faltara.</summary>
    public static string Severidad(SeveridadPendiente s) => s switch { SeveridadPendiente.Alta => "Alta", SeveridadPendiente.Media => "Media", _ => "Baja" };

    /// <summary>Nunca muestra un vacío si el tipo faltara (defensivo).</summary>
    public static string NombreTipo(TipoPendiente t) => NombresPendiente.Tipo(t);

    /// <summary>El enlace sirve a quien lo ve: el despacho de cada empresa (<c>/Empresas/…</c>) requiere administrador, así que se oculta a quien no lo es (comentario de Interno; F76).</summary>
    public static bool EnlaceVisible(string? enlace, bool esAdministrador) =>
        !string.IsNullOrEmpty(enlace) && (esAdministrador || !enlace.StartsWith("/Empresas/", StringComparison.OrdinalIgnoreCase));

    /// <summary>Atributos de la fila menos los de interacción (esos los pone el builder del switch, RG-A01), todos codificados. El enlace solo asoma para quien lo ve; el id y los atributos de género (empresa, estado) van siempre, para que la vista siga su fila al cambiar los filtros.</summary>
    public static IHtmlContent Atributos(TarjetaPendiente t, bool esAdministrador)
    {
        // HtmlEncoder.Default escapes quotes, so any value can sit between the double quotes
        // below; the attribute names are constants and are not encoded.
        var enc = System.Text.Encodings.Web.HtmlEncoder.Default;
        var pares = new[]
        {
            ("data-pend-id", t.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            // Género de pertenencia: la vista aplica los tres filtros en el cliente sin recargar.
            ("data-pend-empresa", t.EmpresaId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("data-pend-estado", t.Estado.ToString()),
            ("data-pend-pospuesto", t.Pospuesto.ToString().ToLowerInvariant()),
            ("data-pend-rfc", t.Rfc),
            ("data-pend-razon", t.RazonSocial),
            ("data-pend-tipo", NombreTipo(t.Tipo)),
            // En los pendientes manuales el título es lo principal; el motivo detallado, debajo (F27).
            ("data-pend-motivo", Encabezado(t) + (t.Tipo == TipoPendiente.Manual && !string.IsNullOrWhiteSpace(t.Motivo) ? " — " + t.Motivo : "")),
            ("data-pend-vence", Vence(t.Vencimiento)),
            ("data-pend-enlace", EnlaceVisible(t.Enlace, esAdministrador) ? t.Enlace : ""),
            ("data-pend-responsable", t.Responsable ?? "Sin responsable"),
            ("data-pend-responsable-id", t.ResponsableId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""),
            // Orden por severidad: la antigüedad la da Antigüedad (data-pend-dias) y el vencimiento, el de reloj (F42); la marca, el vencimiento en bruto, el título y el motivo completo con que se rellena la edición (comentario de Interno: no achique, capitalice ni invente).
            ("data-pend-severidad", Severidad(t.Severidad)),
            ("data-pend-manual", (t.Tipo == TipoPendiente.Manual).ToString().ToLowerInvariant()),
            ("data-pend-titulo-manual", t.Titulo ?? ""),
            ("data-pend-vence-iso", t.Vencimiento?.ToString("yyyy-MM-dd") ?? ""),
            ("data-pend-severidad-valor", t.Severidad.ToString()),
            ("data-pend-descripcion", t.Tipo == TipoPendiente.Manual ? t.Motivo : "")
        };
        // A null value becomes an empty string, so every attribute is always emitted. HtmlString
        // marks the result as already encoded, so Razor does not encode it a second time.
        return new HtmlString(string.Join(" ", pares.Select(p => p.Item1 + "=\"" + enc.Encode(p.Item2 ?? "") + "\"")));
    }

    /// <summary>"1 día" o "N días".</summary>
    public static string Dias(int n) => TextosAvisos.Plural(n, "día", "días");

    /// <summary>Recorta lo que venga largo: el motivo de un manual no se valida en el servidor (el bloqueo vive en la vista), así que quien llegue por la API podría alargarlo (comentario de Interno).</summary>
    public static string Recortar(string? texto, int maximo = 140) =>
        !string.IsNullOrEmpty(texto) && texto.Length > maximo ? texto.Substring(0, maximo - 1).TrimEnd() + "…" : texto ?? "";

    /// <summary>
    /// Each threshold truncates rather than rounds: 59.9 minutes reads "hace 59 min" and 47 hours
    /// reads "hace 1 día".
    /// </summary>
    public static string Hace(DateTime? utc, DateTime ahoraUtc)
    {
        // Null means the row has not been evaluated yet, not that it is old.
        if (utc is null) { return "Sin evaluar"; }
        // If utc is later than ahoraUtc, d is negative and passes the first check, so a future
        // time reads "hace un momento".
        var d = ahoraUtc - utc.Value;
        if (d.TotalMinutes < 1)
        {
            return "hace un momento";
        }
        if (d.TotalHours < 1)
        {
            return $"hace {(int)d.TotalMinutes} min";
        }
        return d.TotalDays < 1 ? $"hace {(int)d.TotalHours} h" : "hace " + Dias((int)d.TotalDays);
    }

    /// <summary>Período fiscal en él de la fila, para distinguir declaraciones parecidas sin entrar al detalle (F42).</summary>
    public static string Periodo(int? ejercicio, int? periodo) => NombresPendiente.Periodo(ejercicio, periodo);

    /// <summary>
    /// In a custom format "/" is the current culture's date separator, unlike FechaVence, which
    /// fixes the invariant culture.
    /// </summary>
    public static string Vence(DateOnly? fecha) =>
        fecha is null ? "vence: —" : $"vence {fecha.Value:dd/MM/yyyy}";

    /// <summary>Vencimiento con fecha y lo que falta, como en el detalle de la plataforma (F21a): hoy, en N días o vencido hace N días.</summary>
    public static string VenceRelativo(DateOnly? vence, DateOnly hoy)
    {
        // Without a date only the dash is shown, with no relative part.
        if (vence is null) { return "—"; }
        var v = vence.Value;
        // DayNumber counts whole calendar days and ignores the time of day. With hoy on 07/06, a
        // due date of 10/06 gives 3, "en 3 días"; 07/06 gives 0, "hoy"; 05/06 gives -2, "venció
        // hace 2 días".
        var d = v.DayNumber - hoy.DayNumber;
        var cuando = d > 0 ? "en " + Dias(d) : d == 0 ? "hoy" : "venció hace " + Dias(-d);
        return $"{v:dd/MM/yyyy} · {cuando}";
    }

    /// <summary>Título principal de la fila: el que escribe la oficina (F27) o, en lo automático, lo que antes era el primer renglón.</summary>
    public static string Encabezado(DescargaXML.Core.Pendientes.TarjetaPendiente t) =>
        !string.IsNullOrWhiteSpace(t.Titulo) ? t.Titulo! : t.Motivo;

    /// <summary>Cuándo vence, en claro, sin el relativo suelto de antes: "Vence hoy", "Vence en N días" o "Venció hace N días" (comentario de Interno).</summary>
    public static string VenceCorto(DateOnly? vence, DateOnly hoy)
    {
        // This keeps the same day arithmetic and thresholds as VenceRelativo, so the short and
        // long texts never disagree about whether a row is overdue.
        if (vence is null) { return "Sin vencimiento"; }
        var d = vence.Value.DayNumber - hoy.DayNumber;
        return d > 0 ? "Vence en " + Dias(d) : d == 0 ? "Vence hoy" : "Venció hace " + Dias(-d);
    }

    /// <summary>La fecha exacta, para lo que ya vimos y se estudia con calma.</summary>
    public static string FechaVence(DateOnly? vence) =>
        vence is null ? "" : vence.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>El título de un renglón en el detalle: el que cada cliente conoce su trámite (CFDI emitidos, controversias) o el del período de la línea; sin uno, se arma como en la lista, dejando fuera el período del motivo si la fila ya lo muestra aparte (comentario de Interno).</summary>
    public static string TituloRenglon(DescargaXML.Core.Pendientes.TarjetaPendiente t, DescargaXML.Core.Pendientes.DetalleRenglon? detalle) =>
        string.IsNullOrWhiteSpace(detalle?.Titulo)
            ? DescargaXML.Core.Pendientes.NombresPendiente.SinPeriodoFinal(Encabezado(t), t.Ejercicio, t.Periodo)
            : detalle!.Titulo!;

    /// <summary>El motivo detallado del manual con su título delante (lo expandido al apretar el motivo, F27); lo demás, el título tal cual.</summary>
    public static string MotivoCompleto(DescargaXML.Core.Pendientes.TarjetaPendiente t) =>
        t.Tipo == TipoPendiente.Manual && !string.IsNullOrWhiteSpace(t.Titulo) && !string.IsNullOrWhiteSpace(t.Motivo)
            ? t.Titulo + " — " + t.Motivo
            : Encabezado(t);

    /// <summary>Horas con dos decimales, en claro ("3.50 hrs"), o vacío si no hay nada (hay despachos que llevan todos los manuales en cero; el columnito suma ruido sin decir nada).</summary>
    public static string Horas(decimal h) => h == 0 ? "" : Core.Despacho.ServicioHoras.Formato(h);

    /// <summary>Estado visible usando copy aprobado (RG-PA01). Manuales: cerrado explica que hace falta la confirmación del cliente en la Consola; Automáticos: atendido espera la confirmación del SAT en la siguiente descarga (F18).</summary>
    public static string NombreEstado(EstadoPendiente e, bool pospuesto, bool manual = false) =>
        e == EstadoPendiente.Cerrado ? "Cerrado" : e == EstadoPendiente.ResueltoPorUsuario ? (manual ? "Resuelto" : "Resuelto (esperando confirmación del SAT)") : pospuesto ? "Pospuesto" : "Por atender";
}
