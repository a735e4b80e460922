/*
 * Builds an Excel workbook in memory with ClosedXML from a PDF-style summary table and a list of
 * accounting rows, and returns the saved file as bytes. Generar applies EstiloExcel.Marcar to the
 * workbook, writes the Resumen sheet and then the Detalle sheet, and saves to a MemoryStream. Each
 * sheet follows the same pattern: a header row from Encabezados, the data rows, then Terminar,
 * which freezes the headers, adds an autofilter and sizes the columns. Texto, Fecha and Numero
 * write single cells, and Numero leaves the cell blank when the value is null.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Produce el Excel de la contabilización de CFDI en dos hojas: un Resumen que refleja la
/// tabla del PDF pero con sus valores en tipo número real (sumable y comparable) y el Detalle
/// de comprobantes con sus importes por concepto de impuesto como columnas propias.
/// </summary>
public static class GeneradorExcelContabilizacion
{
    private const string FormatoImporte = "#,##0.00";
    private const string FormatoConteo = "#,##0";
    private const string FormatoTipoCambio = "0.000000";
    private const string FormatoFecha = "yyyy-mm-dd";
    /// <summary>
    /// Upper bound applied to every column width after auto-fit, so long names or UUIDs do not
    /// stretch a column without limit.
    /// </summary>
    private const double AnchoMaximo = 60;

    /// <summary>Encabezados del Detalle exportable.</summary>
    public static readonly IReadOnlyList<string> EncabezadosDetalle =
    [
        "Empresa",
        "Fecha",
        "Serie-Folio",
        "UUID",
        "Tipo",
        "RFC contraparte",
        "Nombre contraparte",
        "Estatus",
        "Moneda",
        "T.C.",
        "Subtotal",
        "IVA trasladado",
        "IEPS",
        "IVA retenido",
        "ISR retenido",
        "Total",
        "Contabilización",
        "Tipo póliza",
        "Folio póliza",
        "Periodo",
        "Fecha póliza",
    ];

    /// <summary>Arma el libro con la hoja Resumen (a partir de <paramref name="resumen"/>) y Detalle.</summary>
    public static byte[] Generar(TablaPdf resumen, IReadOnlyList<FilaContabilizacion> filas)
    {
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);
        EscribirResumen(libro.AddWorksheet("Resumen"), resumen);
        EscribirDetalle(libro.AddWorksheet("Detalle"), filas);
        // ToArray copies the bytes out before the stream and the workbook are disposed at the end
        // of the method.
        using var flujo = new MemoryStream();
        libro.SaveAs(flujo);
        return flujo.ToArray();
    }

    /// <summary>
    /// Layout: title in row 1, subtitle in row 2, a blank row 3, headers in row 4 and data from row
    /// 5.
    /// </summary>
    private static void EscribirResumen(IXLWorksheet hoja, TablaPdf tabla)
    {
        hoja.Cell(1, 1).SetValue(tabla.Titulo);
        EstiloExcel.Titulo(hoja.Cell(1, 1));
        hoja.Cell(2, 1).SetValue(tabla.Subtitulo);
        Encabezados(hoja, 4, tabla.Encabezados);

        var fila = 5;
        foreach (var renglon in tabla.Filas)
        {
            for (var columna = 0; columna < renglon.Count; columna++)
            {
                var celda = hoja.Cell(fila, columna + 1);
                if (renglon[columna].Numero is { } valor)
                {
                    celda.SetValue(valor);
                    // The format follows how the value was rendered as text: "1,234.50" contains a
                    // dot and gets two decimals, while "12" gets the integer format.
                    celda.Style.NumberFormat.Format = renglon[columna].Texto.Contains('.') ? FormatoImporte : FormatoConteo;
                }
                else
                {
                    Texto(celda, renglon[columna].Texto);
                }
            }
            fila++;
        }

        // With no rows, fila is still 5, so the range ends at row 4 and the filter covers only the
        // header.
        Terminar(hoja, 4, Math.Max(fila - 1, 4), tabla.Encabezados.Count);

        // Notes go below the table, and a null Notas counts as empty. fila already points past the
        // last data row, so the first note leaves one blank row: if data ends at row 7, the first
        // note lands in row 9.
        foreach (var nota in tabla.Notas ?? [])
        {
            fila++;
            Texto(hoja.Cell(fila, 1), nota);
        }
    }

    private static void EscribirDetalle(IXLWorksheet hoja, IReadOnlyList<FilaContabilizacion> filas)
    {
        Encabezados(hoja, 1, EncabezadosDetalle);
        var fila = 2;
        foreach (var element in filas)
        {
            var columna = 1;
            Texto(hoja.Cell(fila, columna++), element.EmpresaRfc);
            Fecha(hoja.Cell(fila, columna++), element.Fecha);
            Texto(hoja.Cell(fila, columna++), element.SerieFolio);
            Texto(hoja.Cell(fila, columna++), element.Uuid);
            Texto(hoja.Cell(fila, columna++), element.Tipo);
            Texto(hoja.Cell(fila, columna++), element.RfcContraparte);
            Texto(hoja.Cell(fila, columna++), element.NombreContraparte);
            Texto(hoja.Cell(fila, columna++), element.Estatus);
            Texto(hoja.Cell(fila, columna++), element.Moneda);
            Numero(hoja.Cell(fila, columna++), element.TipoCambio, FormatoTipoCambio);
            Numero(hoja.Cell(fila, columna++), element.Subtotal, FormatoImporte);
            Numero(hoja.Cell(fila, columna++), element.IvaTrasladado, FormatoImporte);
            Numero(hoja.Cell(fila, columna++), element.Ieps, FormatoImporte);
            Numero(hoja.Cell(fila, columna++), element.IvaRetenido, FormatoImporte);
            Numero(hoja.Cell(fila, columna++), element.IsrRetenido, FormatoImporte);
            Numero(hoja.Cell(fila, columna++), element.Total, FormatoImporte);
            Texto(hoja.Cell(fila, columna++), element.Contabilizacion);
            Texto(hoja.Cell(fila, columna++), element.TipoPoliza ?? "");
            // A null folio leaves the cell empty, but columna still advances separately so later
            // columns stay aligned. A null TipoPoliza or Periodo is written as an empty string
            // instead.
            if (element.FolioPoliza is { } folio)
                hoja.Cell(fila, columna).SetValue(folio);
            columna++;
            Texto(hoja.Cell(fila, columna++), element.Periodo ?? "");
            if (element.FechaPoliza is { } fechaPoliza)
                Fecha(hoja.Cell(fila, columna), fechaPoliza);
            columna++;
            fila++;
        }

        // With an empty list, fila stays 2, so the filter covers only header row 1.
        Terminar(hoja, 1, Math.Max(fila - 1, 1), EncabezadosDetalle.Count);
    }

    private static void Encabezados(IXLWorksheet hoja, int fila, IReadOnlyList<string> encabezados)
    {
        for (var indice = 0; indice < encabezados.Count; indice++)
        {
            var celda = hoja.Cell(fila, indice + 1);
            Texto(celda, encabezados[indice]);
            EstiloExcel.Encabezado(celda);
        }
    }

    private static void Terminar(IXLWorksheet hoja, int filaEncabezado, int ultimaFila, int columnas)
    {
        hoja.SheetView.FreezeRows(filaEncabezado);
        hoja.Range(filaEncabezado, 1, ultimaFila, columnas).SetAutoFilter();
        // Auto-fit reads only the header and at most 200 rows below it, which bounds the cost on
        // large sheets. With 5000 data rows, widths come from rows 1 to 201 only.
        hoja.Columns(1, columnas).AdjustToContents(filaEncabezado, Math.Min(ultimaFila, filaEncabezado + 200));
        foreach (var columna in hoja.Columns(1, columnas))
        {
            if (columna.Width > AnchoMaximo)
                columna.Width = AnchoMaximo;
        }
    }

    private static void Texto(IXLCell celda, string valor) => celda.SetValue(valor);

    private static void Fecha(IXLCell celda, DateTime valor)
    {
        celda.SetValue(valor);
        // Excel reads mm as months inside a date format.
        celda.Style.DateFormat.Format = FormatoFecha;
    }

    private static void Numero(IXLCell celda, decimal? valor, string formato)
    {
        // A null leaves the cell blank rather than writing 0, so a missing amount is not counted
        // as zero.
        if (valor is not { } numero)
            return;
        celda.SetValue(numero);
        celda.Style.NumberFormat.Format = formato;
    }
}
