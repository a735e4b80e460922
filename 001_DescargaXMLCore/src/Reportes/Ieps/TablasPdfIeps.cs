/*
 * Turns an IEPS review result into table descriptions for the PDF report: one table per section
 * with a row per invoice, and one table with a row per concept from both sides. Each method maps
 * rows to arrays of Celda, then passes the headers, right-alignment flags, column widths and a
 * font size to TablaPdf. Absent amounts become empty cells. Numbers are formatted with the
 * invariant culture, so output does not depend on the machine locale.
 */
using System.Globalization;
using DescargaXML.Core.Pdf;

namespace DescargaXML.Core.Reportes.Ieps;

/// <summary>Construye las tablas (<see cref="TablaPdf"/>) del informe PDF de revisión de IEPS.</summary>
public static class TablasPdfIeps
{
    /// <summary>
    /// A null value yields an empty cell; otherwise 1234.5 becomes "$1,234.50", and the decimal
    /// itself is also passed to the cell.
    /// </summary>
    static Celda Mxn(decimal? v) => v is decimal m
        ? new Celda("$" + m.ToString("N2", CultureInfo.InvariantCulture), m) : new Celda("");

    /// <summary>
    /// Same as Mxn but without the dollar sign; the concepts table shows currency in its own
    /// column.
    /// </summary>
    static Celda Monto(decimal? v) => v is decimal m
        ? new Celda(m.ToString("N2", CultureInfo.InvariantCulture), m) : new Celda("");

    /// <summary>
    /// The rate is a fraction: 0.16 becomes "16%", 0.08 gives "8%" and 0.1234 gives "12.34%", since
    /// "0.##" drops trailing zeros. The cell is built from text only.
    /// </summary>
    static Celda Porcentaje(decimal? t) => t is decimal m
        ? new Celda((m * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%") : new Celda("");

    static string Fecha(DateTime f) => f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Positional: the order must match the twelve cells built per row in Seccion and its width and
    /// alignment arrays.
    /// </summary>
    static readonly string[] EncabezadosSeccion =
    {
        "Fecha", "Serie-folio", "Folio fiscal", "RFC", "Razón social", "Tipo de IEPS",
        "Moneda", "Subtotal MXN", "IEPS MXN", "IVA MXN", "Diferencia de IVA MXN", "Estado"
    };

    /// <summary>
    /// Nineteen headers, in the same order as the cells built in Conceptos.
    /// </summary>
    static readonly string[] EncabezadosConceptos =
    {
        "Lado", "Folio fiscal", "Serie-folio", "Fecha", "RFC contraparte",
        "Concepto", "Clave SAT", "Descripción", "Moneda", "Importe",
        "Base IEPS", "Tasa o cuota IEPS", "IEPS CFDI", "IEPS esperado",
        "Base IVA", "Tasa IVA", "IVA CFDI", "IVA esperado", "Estado"
    };

    /// <summary>Arma la tabla PDF de una sección (emitidas o recibidas) de la revisión.</summary>
    public static TablaPdf Seccion(SeccionRevisionIeps s, string titulo, string subtitulo)
    {
        var renglones = s.Renglones.Select(r => (IReadOnlyList<Celda>)new[]
        {
            new Celda(Fecha(r.Fecha)),
            new Celda(r.SerieFolio),
            new Celda(r.Uuid),
            new Celda(r.RfcContraparte),
            new Celda(r.NombreContraparte),
            new Celda(r.TipoIeps),
            new Celda(r.Moneda),
            Mxn(r.SubtotalMxn),
            Mxn(r.IepsMxn),
            Mxn(r.IvaMxn),
            Mxn(r.DiferenciaIvaMxn),
            new Celda(NombresRevisionIeps.Estado(r.Estado))
        }).ToList();

        // One width and one alignment flag per header. Only the four MXN amount columns align
        // right.
        var anchos = new[] { 1.9, 1.8, 3.4, 2.6, 3.4, 3.2, 1.3, 2.2, 2.2, 2.2, 2.4, 2.6 };
        var derecha = new[] { false, false, false, false, false, false, false, true, true, true, true, false };
        return new TablaPdf(titulo, subtitulo, EncabezadosSeccion, derecha, renglones, anchos, 8.0);
    }

    /// <summary>Arma la tabla PDF de los conceptos (mercancías) de una revisión completa, ambos lados.</summary>
    public static TablaPdf Conceptos(ResultadoRevisionIeps r, string subtitulo)
    {
        var renglones = new List<IReadOnlyList<Celda>>();
        // Emitted rows come before received ones. Each concept repeats its invoice's fields, so an
        // invoice with three concepts yields three rows and one with none yields no rows.
        foreach (var (lado, s) in new[] { ("Emitida", r.Emitidas), ("Recibida", r.Recibidas) })
            foreach (var x in s.Renglones)
                foreach (var c in x.Conceptos)
                    renglones.Add(new Celda[]
                    {
                        new Celda(lado),
                        new Celda(x.Uuid),
                        new Celda(x.SerieFolio),
                        new Celda(Fecha(x.Fecha)),
                        new Celda(x.RfcContraparte),
                        new Celda(c.NumConcepto.ToString(CultureInfo.InvariantCulture)),
                        new Celda(c.ClaveProdServ ?? ""),
                        new Celda(c.Descripcion),
                        new Celda(x.Moneda),
                        Monto(c.Importe),
                        Monto(c.BaseIeps),
                        new Celda(c.TasaOCuotaIeps ?? ""),
                        Monto(c.IepsCfdi),
                        Monto(c.IepsEsperado),
                        Monto(c.BaseIva),
                        Porcentaje(c.TasaIva),
                        Monto(c.IvaCfdi),
                        Monto(c.IvaEsperado),
                        new Celda(NombresRevisionIeps.Estado(c.Estado))
                    });

        var anchos = new[] { 1.2, 3.4, 1.8, 1.9, 2.4, 0.9, 1.6, 3.0, 1.1, 1.7, 1.7, 2.2, 1.6, 1.7, 1.7, 1.2, 1.6, 1.7, 2.4 };
        // The amount columns and the IVA rate align right. The IEPS rate or quota column stays
        // left because it holds the text taken from the concept.
        var derecha = new[] { false, false, false, false, false, false, false, false, false, true, true, false, true, true, true, true, true, true, false };
        // Uses a fixed title and a 7-point font, smaller than the 8 used for section tables.
        return new TablaPdf("Conceptos", subtitulo, EncabezadosConceptos, derecha, renglones, anchos, 7.0);
    }
}
