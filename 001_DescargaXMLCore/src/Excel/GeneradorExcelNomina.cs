/*
 * Builds a payroll workbook in memory from a report's result and returns it as bytes. Generar
 * marks the workbook through EstiloExcel, then writes three sheets in this order, each from
 * reporte.Resultado: per employee, per concept and detail. Each sheet writer puts its headers in
 * row 1, frozen, writes data from row 2, and then auto-fits its columns. Every money cell goes
 * through Moneda so all sheets share one currency format.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Reportes.Nomina;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Convierte el <see cref="ReporteNomina"/> en un libro de Excel con tres hojas: resumen por
/// empleado, por concepto y el detalle del que salen las dos anteriores.
/// </summary>
public static class GeneradorExcelNomina
{
    /// <summary>
    /// This is an Excel number format code, not a .NET one: currency sign, thousands separator and
    /// two decimals.
    /// </summary>
    private const string FormatoMoneda = "$#,##0.00";
    /// <summary>
    /// This is an Excel date code, where mm between yyyy and dd is read as the month.
    /// </summary>
    private const string FormatoFecha = "yyyy-mm-dd";

    /// <summary>
    /// Both dates are written as yyyyMMdd with no separators, so file names for the same RFC sort
    /// by the start of the period.
    /// </summary>
    public static string NombreArchivo(string rfc, DateTime inicio, DateTime fin)
        => $"Nomina_{rfc}_{inicio:yyyyMMdd}_{fin:yyyyMMdd}.xlsx";

    public static byte[] Generar(ReporteNomina reporte)
    {
        // The workbook is disposed when Generar returns, after its bytes have already been copied
        // out of the stream.
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        EscribirPorEmpleado(libro.AddWorksheet("Por empleado"), reporte.Resultado);
        EscribirPorConcepto(libro.AddWorksheet("Por concepto"), reporte.Resultado);
        EscribirDetalle(libro.AddWorksheet("Detalle"), reporte.Resultado);

        using var ms = new MemoryStream();
        // Saving must come after all three sheets are written, because later changes would not
        // reach the returned bytes.
        libro.SaveAs(ms);
        return ms.ToArray();
    }

    // ---------------------------------------------------------------------- por empleado

    private static void EscribirPorEmpleado(IXLWorksheet hoja, ResultadoNomina r)
    {
        // The length of this array sets how many columns AjustarColumnas fits. The eight amounts
        // written from column 7 fill columns 7 to 14, matching the last eight headers.
        string[] encabezados =
        {
            "Régimen", "Empleado", "RFC", "Registro patronal", "No. empleado",
            "Recibos", "Percepciones gravadas", "Percepciones exentas", "Otros pagos",
            "ISR retenido", "IMSS", "Otras deducciones", "Neto", "Subsidio causado",
        };
        EscribirEncabezados(hoja, encabezados);

        var fila = 2;
        foreach (var e in r.PorEmpleado)
        {
            var f = e.Resumen;
            hoja.Cell(fila, 1).SetValue(e.Grupo);
            hoja.Cell(fila, 2).SetValue(e.Nombre);
            hoja.Cell(fila, 3).SetValue(e.Rfc);
            // A missing employer registration or employee number becomes an empty cell.
            hoja.Cell(fila, 4).SetValue(e.RegistroPatronal ?? "");
            hoja.Cell(fila, 5).SetValue(e.NumEmpleado ?? "");
            hoja.Cell(fila, 6).SetValue(f.Recibos);
            Montos(hoja, fila, 7, f.Gravadas, f.Exentas, f.OtrosPagos, f.IsrRetenido, f.Imss, f.OtrasDeducciones, f.Neto, f.Subsidio);
            fila++;
        }

        // The totals row follows the last employee with no gap. With no employees it lands in row
        // 2, and columns 2 to 5 stay blank.
        var t = r.Totales;
        hoja.Cell(fila, 1).SetValue("Total");
        hoja.Cell(fila, 6).SetValue(t.Recibos);
        Montos(hoja, fila, 7, t.Gravadas, t.Exentas, t.OtrosPagos, t.IsrRetenido, t.Imss, t.OtrasDeducciones, t.Neto, t.Subsidio);
        hoja.Row(fila).Style.Font.Bold = true;

        AjustarColumnas(hoja, encabezados.Length);
    }

    // ---------------------------------------------------------------------- por concepto

    private static void EscribirPorConcepto(IXLWorksheet hoja, ResultadoNomina r)
    {
        EscribirEncabezados(hoja, ["Sección", "Tipo", "Concepto", "Empleados", "Recibos",
            "Gravado", "Exento", "Importe"]);

        var fila = 2;
        foreach (var c in r.PorConcepto)
        {
            hoja.Cell(fila, 1).SetValue(c.Seccion);
            hoja.Cell(fila, 2).SetValue(c.Tipo);
            hoja.Cell(fila, 3).SetValue(c.Concepto);
            hoja.Cell(fila, 4).SetValue(c.Empleados);
            hoja.Cell(fila, 5).SetValue(c.Recibos);

            // Sólo una percepción tiene base gravada y exenta.
            if (c.Seccion == "Percepciones")
            {
                Moneda(hoja.Cell(fila, 6), c.Gravado);
                Moneda(hoja.Cell(fila, 7), c.Exento);
            }

            // Every section gets the amount in column 8, while deductions and other payments leave
            // columns 6 and 7 empty.
            Moneda(hoja.Cell(fila, 8), c.Importe);
            fila++;
        }

        // Un total por sección, en negrita.
        foreach (var seccion in new[] { "Percepciones", "Deducciones", "Otros pagos" })
        {
            // The row is advanced before writing, which leaves one blank row after the last
            // concept. For example, concepts in rows 2 to 4 put the totals in rows 6, 7 and 8.
            fila++;
            hoja.Cell(fila, 1).SetValue("Total " + seccion.ToLowerInvariant());
            // The section name is passed with its original case, while the label is lowercased,
            // giving "Total percepciones".
            Moneda(hoja.Cell(fila, 8), r.TotalSeccion(seccion));
            hoja.Row(fila).Style.Font.Bold = true;
        }

        AjustarColumnas(hoja, 8);
    }

    // ---------------------------------------------------------------------- detalle

    private static void EscribirDetalle(IXLWorksheet hoja, ResultadoNomina r)
    {
        EscribirEncabezados(hoja, ["UUID", "Fecha de pago", "Empleado", "RFC", "Régimen",
            "Sección", "Tipo", "Clave", "Concepto", "Gravado", "Exento", "Importe"]);

        var fila = 2;
        foreach (var d in r.Detalle)
        {
            hoja.Cell(fila, 1).SetValue(d.Uuid);
            hoja.Cell(fila, 2).SetValue(d.FechaPago);
            // The date format must be set on the same cell that holds the value, or Excel shows
            // the date as a serial number.
            hoja.Cell(fila, 2).Style.DateFormat.Format = FormatoFecha;
            hoja.Cell(fila, 3).SetValue(d.Nombre);
            hoja.Cell(fila, 4).SetValue(d.Rfc);
            hoja.Cell(fila, 5).SetValue(d.Regimen);
            hoja.Cell(fila, 6).SetValue(d.Seccion);
            hoja.Cell(fila, 7).SetValue(d.Tipo);
            // A missing key becomes an empty string instead of null.
            hoja.Cell(fila, 8).SetValue(d.Clave ?? "");
            hoja.Cell(fila, 9).SetValue(d.Concepto);
            Moneda(hoja.Cell(fila, 10), d.Gravado);
            Moneda(hoja.Cell(fila, 11), d.Exento);
            Moneda(hoja.Cell(fila, 12), d.Importe);
            fila++;
        }

        AjustarColumnas(hoja, 12);
    }

    // ---------------------------------------------------------------------- lo compartido

    private static void EscribirEncabezados(IXLWorksheet hoja, IReadOnlyList<string> encabezados)
    {
        for (var i = 0; i < encabezados.Count; i++)
        {
            hoja.Cell(1, i + 1).SetValue(encabezados[i]);
            EstiloExcel.Encabezado(hoja.Cell(1, i + 1));
        }
        // Freezing row 1 keeps the headers visible while scrolling through long sheets.
        hoja.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// The values land in consecutive columns starting at inicio. Eight amounts from column 7 fill
    /// columns 7 through 14.
    /// </summary>
    private static void Montos(IXLWorksheet hoja, int fila, int inicio, params decimal[] valores)
    {
        for (var i = 0; i < valores.Length; i++)
        {
            Moneda(hoja.Cell(fila, inicio + i), valores[i]);
        }
    }

    private static void Moneda(IXLCell celda, decimal valor)
    {
        celda.SetValue(valor);
        celda.Style.NumberFormat.Format = FormatoMoneda;
    }

    private static void AjustarColumnas(IXLWorksheet hoja, int columnas)
    {
        for (var c = 1; c <= columnas; c++)
        {
            // Each column is measured over all of its filled rows, including headers and totals.
            hoja.Column(c).AdjustToContents();
        }
    }
}
