/*
 * Builds an account-statement workbook with ClosedXML and returns it as the bytes of the saved
 * file. Generar creates the book and writes the Resumen, Facturas and Movimientos sheets in that
 * order, then saves everything to a memory stream. Each sheet writer puts its headers in with
 * Encabezados and writes one row per item through Texto, Numero and Fecha, so amounts and dates
 * stay typed cell values. It then calls Terminar, which freezes the header, adds an autofilter and
 * sizes the columns. Cells are placed with a running column counter, so the order in which a row
 * is written must match its header array.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Reportes.EstadoCuenta;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Libro Excel del estado de cuenta. Tres hojas: Resumen (los saldos), Facturas y Movimientos
/// (el detalle de cada factura). Los montos se quedan números, no texto.
/// </summary>
public static class GeneradorExcelEstadoCuenta
{
    /// <summary>
    /// Excel format codes: amounts with two decimals and thousands separators, counts as integers
    /// with separators, and dates as year-month-day.
    /// </summary>
    private const string FormatoImporte = "#,##0.00";
    private const string FormatoConteo = "#,##0";
    private const string FormatoFecha = "yyyy-mm-dd";

    /// <summary>
    /// These 15 headers must stay in the same order as the cells written per invoice in
    /// EscribirFacturas.
    /// </summary>
    private static readonly string[] EncabezadosFacturas =
    [
        "RFC", "Nombre", "Fecha", "Serie-Folio", "UUID", "Método", "Forma",
        "Moneda", "Total", "Pagado", "Notas", "Saldo", "Estado", "Días", "Saldo insoluto SAT"
    ];

    /// <summary>
    /// These 11 headers must match both the invoice-movement rows and the SinFactura rows in
    /// EscribirMovimientos.
    /// </summary>
    private static readonly string[] EncabezadosMovimientos =
    [
        "RFC", "UUID factura", "Fecha", "Tipo", "Serie-Folio", "UUID documento",
        "Parcialidad", "Forma de pago", "Importe", "Aplicado", "Observación"
    ];

    /// <summary>
    /// The workbook and the stream are disposed when the method returns, so only the byte copy made
    /// by ToArray leaves it.
    /// </summary>
    public static byte[] Generar(ResultadoEstadoCuenta r, string titulo, string subtitulo)
    {
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        EscribirResumen(libro.AddWorksheet("Resumen"), r, titulo, subtitulo);
        EscribirFacturas(libro.AddWorksheet("Facturas"), r.Facturas);
        EscribirMovimientos(libro.AddWorksheet("Movimientos"), r);

        using var flujo = new System.IO.MemoryStream();
        libro.SaveAs(flujo);
        return flujo.ToArray();
    }

    /// <summary>
    /// Terminar applies this width limit after auto-fitting, so a long name or UUID cannot widen a
    /// column past it.
    /// </summary>
    private const double AnchoMaximo = 60;
    private const string SinFacturaTexto = "Sin factura en el sistema";

    /// <summary>
    /// The title goes in A1 and the subtitle in A2, row 3 stays empty, headers go in row 4 and data
    /// starts at row 5.
    /// </summary>
    private static void EscribirResumen(IXLWorksheet hoja, ResultadoEstadoCuenta r, string titulo, string subtitulo)
    {
        hoja.Cell(1, 1).SetValue(titulo);
        EstiloExcel.Titulo(hoja.Cell(1, 1));
        hoja.Cell(2, 1).SetValue(subtitulo);

        string[] cols =
        [
            "RFC", "Nombre", "Moneda", "Facturas", "Total", "Pagado",
            "Notas de crédito", "Saldo", "0-30", "31-60", "61-90", "+90"
        ];
        Encabezados(hoja, 4, cols);

        int fila = 5;
        foreach (var x in r.Resumen)
        {
            EscribirRenglonResumen(hoja, fila, x.RfcContraparte, x.NombreContraparte, x.Moneda,
                x.Facturas, x.Total, x.Pagado, x.Notas, x.Saldo, x.De0a30, x.De31a60, x.De61a90, x.Mas90);
            fila++;
        }

        // Subtotal por moneda, para no sumar pesos con dólares.
        foreach (var g in r.Resumen.GroupBy(x => x.Moneda).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var lista = g.ToList();
            EscribirRenglonResumen(hoja, fila, $"Total {g.Key}", "", g.Key,
                lista.Sum(x => x.Facturas), lista.Sum(x => x.Total), lista.Sum(x => x.Pagado),
                lista.Sum(x => x.Notas), lista.Sum(x => x.Saldo), lista.Sum(x => x.De0a30),
                lista.Sum(x => x.De31a60), lista.Sum(x => x.De61a90), lista.Sum(x => x.Mas90));
            fila++;
        }
        // With three counterparty rows in two currencies, rows 5–7 hold data and rows 8–9 hold
        // subtotals, so fila ends at 10 and the last row is 9. With no rows, Math.Max keeps the
        // range at the header row 4.
        Terminar(hoja, 4, Math.Max(fila - 1, 4), cols.Length);
    }

    private static void EscribirRenglonResumen(IXLWorksheet hoja, int fila, string rfc, string nombre, string moneda,
        int facturas, decimal total, decimal pagado, decimal notas, decimal saldo,
        decimal de0a30, decimal de31a60, decimal de61a90, decimal mas90)
    {
        // Twelve cells in the same order as cols in EscribirResumen; the last one uses c without
        // incrementing it.
        int c = 1;
        Texto(hoja.Cell(fila, c++), rfc);
        Texto(hoja.Cell(fila, c++), nombre);
        Texto(hoja.Cell(fila, c++), moneda);
        Numero(hoja.Cell(fila, c++), facturas, FormatoConteo);
        Numero(hoja.Cell(fila, c++), total, FormatoImporte);
        Numero(hoja.Cell(fila, c++), pagado, FormatoImporte);
        Numero(hoja.Cell(fila, c++), notas, FormatoImporte);
        Numero(hoja.Cell(fila, c++), saldo, FormatoImporte);
        Numero(hoja.Cell(fila, c++), de0a30, FormatoImporte);
        Numero(hoja.Cell(fila, c++), de31a60, FormatoImporte);
        Numero(hoja.Cell(fila, c++), de61a90, FormatoImporte);
        Numero(hoja.Cell(fila, c), mas90, FormatoImporte);
    }

    private static void EscribirFacturas(IXLWorksheet hoja, IReadOnlyList<FacturaEstadoCuenta> facturas)
    {
        Encabezados(hoja, 1, EncabezadosFacturas);
        int fila = 2;
        foreach (var f in facturas)
        {
            int c = 1;
            Texto(hoja.Cell(fila, c++), f.RfcContraparte);
            Texto(hoja.Cell(fila, c++), f.NombreContraparte);
            Fecha(hoja.Cell(fila, c++), f.Fecha);
            Texto(hoja.Cell(fila, c++), f.SerieFolio);
            Texto(hoja.Cell(fila, c++), f.Uuid);
            Texto(hoja.Cell(fila, c++), f.MetodoPago ?? "");
            Texto(hoja.Cell(fila, c++), f.FormaPago ?? "");
            Texto(hoja.Cell(fila, c++), f.Moneda);
            Numero(hoja.Cell(fila, c++), f.Total, FormatoImporte);
            Numero(hoja.Cell(fila, c++), f.Pagado, FormatoImporte);
            Numero(hoja.Cell(fila, c++), f.Notas, FormatoImporte);
            Numero(hoja.Cell(fila, c++), f.Saldo, FormatoImporte);
            Texto(hoja.Cell(fila, c++), f.Estado);
            Numero(hoja.Cell(fila, c++), f.Dias, FormatoConteo);
            // A missing SAT balance leaves the cell blank instead of writing zero; c still
            // advances, which keeps the count aligned with the headers.
            if (f.SaldoInsolutoSat.HasValue)
                Numero(hoja.Cell(fila, c), f.SaldoInsolutoSat.Value, FormatoImporte);
            c++;
            fila++;
        }
        // For an empty list fila stays at 2, so the filtered range is just the header row.
        Terminar(hoja, 1, Math.Max(fila - 1, 1), EncabezadosFacturas.Length);
    }

    private static void EscribirMovimientos(IXLWorksheet hoja, ResultadoEstadoCuenta r)
    {
        Encabezados(hoja, 1, EncabezadosMovimientos);
        int fila = 2;
        // Movements are written grouped by invoice, and each row repeats its invoice's RFC and
        // UUID.
        foreach (var f in r.Facturas)
        {
            foreach (var m in f.Movimientos)
            {
                int c = 1;
                Texto(hoja.Cell(fila, c++), f.RfcContraparte);
                Texto(hoja.Cell(fila, c++), f.Uuid);
                Fecha(hoja.Cell(fila, c++), m.Fecha);
                Texto(hoja.Cell(fila, c++), m.Tipo);
                Texto(hoja.Cell(fila, c++), m.SerieFolio);
                Texto(hoja.Cell(fila, c++), m.UuidDocumento);
                // A missing instalment number leaves the cell blank; a present one is set with no
                // explicit number format.
                if (m.Parcialidad.HasValue)
                    hoja.Cell(fila, c).SetValue(m.Parcialidad.Value);
                c++;
                Texto(hoja.Cell(fila, c++), m.FormaPago ?? "");
                Numero(hoja.Cell(fila, c++), m.Importe, FormatoImporte);
                Texto(hoja.Cell(fila, c++), m.Aplicado ? "Sí" : "No");
                Texto(hoja.Cell(fila, c), m.Observacion ?? "");
                fila++;
            }
        }

        // Lo del sistema que no ampara ningún comprobante.
        foreach (var s in r.SinFactura)
        {
            int c = 1;
            Texto(hoja.Cell(fila, c++), s.RfcContraparte);
            Texto(hoja.Cell(fila, c++), s.UuidFactura);
            Fecha(hoja.Cell(fila, c++), s.Fecha);
            Texto(hoja.Cell(fila, c++), s.Tipo);
            Texto(hoja.Cell(fila, c++), s.SerieFolio);
            Texto(hoja.Cell(fila, c++), s.UuidDocumento);
            c++; // Parcialidad
            Texto(hoja.Cell(fila, c++), "");
            // A missing amount leaves the Importe cell blank rather than zero.
            if (s.Importe.HasValue)
                Numero(hoja.Cell(fila, c), s.Importe.Value, FormatoImporte);
            c++;
            Texto(hoja.Cell(fila, c++), SinFacturaTexto);
            Texto(hoja.Cell(fila, c), "");
            fila++;
        }
        Terminar(hoja, 1, Math.Max(fila - 1, 1), EncabezadosMovimientos.Length);
    }

    // --- ayudantes ---

    private static void Encabezados(IXLWorksheet hoja, int fila, IReadOnlyList<string> encabezados)
    {
        for (int i = 0; i < encabezados.Count; i++)
        {
            // ClosedXML columns are 1-based, so header i goes in column i + 1.
            var celda = hoja.Cell(fila, i + 1);
            Texto(celda, encabezados[i]);
            EstiloExcel.Encabezado(celda);
        }
    }

    private static void Terminar(IXLWorksheet hoja, int filaEncabezado, int ultimaFila, int columnas)
    {
        // Every row down to the header stays frozen, so on Resumen the title and subtitle rows
        // stay visible too.
        hoja.SheetView.FreezeRows(filaEncabezado);
        hoja.Range(filaEncabezado, 1, ultimaFila, columnas).SetAutoFilter();
        // Auto-fit measures at most the header plus 200 rows. With the header in row 1 and 1000
        // data rows, only rows 1–201 are measured.
        hoja.Columns(1, columnas).AdjustToContents(filaEncabezado,
            Math.Min(ultimaFila, filaEncabezado + 200));

        foreach (var col in hoja.Columns(1, columnas))
            if (col.Width > AnchoMaximo) col.Width = AnchoMaximo;
    }

    private static void Texto(IXLCell celda, string valor) => celda.SetValue(valor);

    /// <summary>
    /// The DateTime is stored as a date value; the format shows only the date, even though any time
    /// part stays in the value.
    /// </summary>
    private static void Fecha(IXLCell celda, DateTime valor)
    {
        celda.SetValue(valor);
        celda.Style.DateFormat.Format = FormatoFecha;
    }

    /// <summary>
    /// The decimal is stored as a number, not text, so Excel can sum and filter it while the format
    /// string controls how it is shown.
    /// </summary>
    private static void Numero(IXLCell celda, decimal valor, string formato)
    {
        celda.SetValue(valor);
        celda.Style.NumberFormat.Format = formato;
    }
}
