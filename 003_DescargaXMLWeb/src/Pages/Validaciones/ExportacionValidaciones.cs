/*
 * Turns validation results into TablaPdf tables for the tab's PDF and Excel exports: a
 * per-validation summary of counts, a flat list of findings with their review state, and a payroll
 * workbook. The workbook has a summary sheet plus one sheet per alert that has findings. All text
 * is formatted with the es-MX culture, and count, money and date cells carry their raw value next
 * to the displayed text. Each TablaPdf receives a list of flags parallel to its headers, built
 * from the header names, that marks the count or amount columns.
 */
using DescargaXML.Core.Pdf;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes.Relacionados;
using DescargaXML.Core.Validaciones;
using DescargaXML.Core.Validaciones.Nomina;

namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>Reportes para externalizar: lo que se muestra en la pestaña, en PDF y en Excel.</summary>
public static class ExportacionValidaciones
{
    /// <summary>
    /// This culture is shared by all the formatting below: month names, dd/MM/yyyy dates and C2
    /// currency.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EsMx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>La Sin revisar del mes y la del ejercicio como se cuentan en la caja de la pestaña.</summary>
    public static TablaPdf Resumen(IReadOnlyList<TarjetaValidacion> tarjetas, string titulo, string subtitulo)
    {
        var headers = new List<string>
        {
            "Validación", "Sin revisar del mes", "Sin revisar del ejercicio", "Revisados", "Nota",
        };
        return new TablaPdf(
            titulo, subtitulo,
            headers,
            headers.Select(h => h.StartsWith("Sin revisar", StringComparison.Ordinal) || h == "Revisados").ToList(),
            tarjetas.Select(t => new List<Celda>
            {
                t.Validacion.Nombre,
                Conteo(t.Periodo),
                Conteo(t.Ejercicio),
                Conteo(t.Revisados),
                t.SinConstancia ? "Sin constancia" : "",
            }).ToList());
    }

    /// <summary>Los hallazgos tal cual los lista la pestaña, con el estado de su revisión.</summary>
    public static TablaPdf Hallazgos(
        IEnumerable<(string Nombre, HallazgoConRevision H)> filas, string titulo, string subtitulo)
    {
        var headers = new List<string>
        {
            "Validación", "Fecha", "UUID", "Tipo", "Serie", "Folio", "RFC contraparte", "Nombre contraparte",
            "Total MXN", "Detalle", "Revisado por", "Fecha de revisión", "Comentario",
        };
        return new TablaPdf(
            titulo, subtitulo,
            headers,
            headers.Select(h => h == "Total MXN").ToList(),
            filas.Select(f => Fila(f.Nombre, f.H)).ToList());
    }

    /// <summary>
    /// "Resumen" con las alertas del ejercicio y, por cada alerta con hallazgos, una hoja con sus recibos.
    /// Si se eligió una alerta, solo va esa.
    /// </summary>
    public static IReadOnlyList<(string Nombre, TablaPdf Tabla)> Nomina(
        IReadOnlyList<ResultadoValidacionesNomina> meses, string? claveElegida, string subtitulo)
    {
        // A null claveElegida keeps every alert of the year; otherwise only the alert with that
        // exact key remains, possibly none, leaving a summary with no rows and no extra sheets.
        var alertas = AlertaNominaEjercicio.DeLosMeses(meses).Where(a => claveElegida is null || a.Alerta.Clave == claveElegida).ToList();

        var headers = new List<string> { "Alerta", "Recibos o empleados del ejercicio", "Nota" };
        var resumen = new TablaPdf(
            "Resumen de nóminas emitidas", subtitulo,
            headers,
            headers.Select(h => h.StartsWith("Recibos", StringComparison.Ordinal)).ToList(),
            alertas.Select(a => new List<Celda>
            {
                a.Alerta.Nombre,
                Conteo(a.Total),
                NotaSinValores(a),
            }).ToList());

        var hojas = new List<(string, TablaPdf)> { ("Resumen", resumen) };
        // Sheet names already taken, compared ignoring case; Resumen is reserved up front so no
        // alert sheet can reuse it.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Resumen" };
        // Alerts with no findings appear only as a row in the summary, without a sheet of their
        // own.
        foreach (var a in alertas.Where(a => a.Hallazgos.Count > 0))
        {
            hojas.Add((NombreHoja(a.Alerta.Nombre, usados), HojaRecibos(a, subtitulo)));
        }
        return hojas;
    }

    /// <summary>
    /// Three cases: no values in any month, no values in some months (listed by name), or an empty
    /// note.
    /// </summary>
    private static string NotaSinValores(AlertaNominaEjercicio a)
        => a.SinValoresEnTodos ? "Sin valores para el ejercicio"
            : a.MesesSinValores.Count > 0 ? $"Sin valores en: {a.MesesSinValoresTexto}"
            : "";

    private static TablaPdf HojaRecibos(AlertaNominaEjercicio a, string subtitulo)
    {
        var headers = new List<string>
        {
            "Mes", "Fecha de pago", "RFC", "Nombre", "No. empleado", "UUID", "Neto a recibir", "Detalle",
        };
        var hallazgos = a.Hallazgos;
        return new TablaPdf(
            $"{a.Alerta.Nombre} ({hallazgos.Count})", subtitulo,
            headers,
            headers.Select(h => h == "Neto a recibir").ToList(),
            hallazgos.Select(x => new List<Celda>
            {
                EsMx.DateTimeFormat.GetMonthName(x.Mes),
                new(x.Hallazgo.FechaPago.ToString("dd/MM/yyyy", EsMx), null, x.Hallazgo.FechaPago),
                x.Hallazgo.Rfc,
                x.Hallazgo.Nombre ?? "",
                x.Hallazgo.NumEmpleado ?? "",
                x.Hallazgo.Uuid,
                new Celda(x.Hallazgo.Neto.ToString("C2", EsMx), x.Hallazgo.Neto),
                x.Hallazgo.Detalle,
            }).ToList());
    }

    /// <summary>Las hojas llevan el nombre de la alerta y Excel solo acepta 31 caracteres.</summary>
    private static string NombreHoja(string nombre, ISet<string> usados)
    {
        // Names longer than 31 characters are cut to their first 31.
        var baseNombre = nombre.Length <= 31 ? nombre : nombre[..31];
        var candidato = baseNombre;
        var n = 2;
        // When the name is taken, a numbered suffix is tried, shortening the base so the total
        // stays within 31: a 31-character name seen twice becomes its first 29 characters plus "
        // 2", then " 3" and so on until the set accepts it.
        while (!usados.Add(candidato))
        {
            var sufijo = $" {n}";
            candidato = baseNombre[..Math.Min(baseNombre.Length, 31 - sufijo.Length)] + sufijo;
            n++;
        }
        return candidato;
    }

    private static Celda Conteo(int n)
        => new(n.ToString(EsMx), n);

    private static List<Celda> Fila(string validacion, HallazgoConRevision hc)
    {
        var h = hc.Hallazgo;
        var revision = hc.Revision;
        return new List<Celda>
        {
            validacion,
            new(h.FechaFlujo.ToString("dd/MM/yyyy", EsMx), null, h.FechaFlujo),
            h.Uuid,
            TextosRelacionados.Tipo(h.Tipo),
            h.Serie ?? "",
            h.Folio ?? "",
            h.RfcContraparte,
            h.NombreContraparte ?? "",
            h.TotalMxn is decimal total ? new Celda(total.ToString("C2", EsMx), total) : new Celda("—"),
            h.Detalle,
            revision?.Usuario ?? "",
            revision is null ? "" : HoraMexico.DesdeUtc(revision.RevisadoUtc).ToString("dd/MM/yyyy HH:mm", EsMx),
            revision?.Comentario ?? "",
        };
    }
}
