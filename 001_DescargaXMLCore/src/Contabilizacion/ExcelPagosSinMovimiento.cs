using ClosedXML.Excel;
using DescargaXML.Core.Excel;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// El reporte de los cobros y pagos que no tienen movimiento en el banco.
/// </summary>
public static class ExcelPagosSinMovimiento
{
    /// <summary>
    /// Nombre de la unica hoja del reporte.
    /// </summary>
    public const string NombreHoja = "Pagos sin movimiento";

    private static readonly string[] Encabezados =
    [
        "UUID", "Tipo", "Fecha", "Sentido", "Importe", "RFC", "Nombre"
    ];

    private const string FormatoImporte = "#,##0.00";
    private const string FormatoFecha = "yyyy-mm-dd";
    /// <summary>
    /// Rows 1 to 4 hold the title, account, period and currency; row 5 stays blank.
    /// </summary>
    private const int FilaEncabezado = 6;
    private const double AnchoMaximo = 60;

    /// <summary>
    /// Escribe un libro Excel con los pagos que no tienen movimiento en el banco,
    /// ordenados por fecha y UUID, y al final los totales de cargos y de abonos.
    /// Los importes van en formato #,##0.00, las fechas en yyyy-mm-dd y los
    /// encabezados llevan autofiltro y quedan fijos al desplazarse.
    /// </summary>
    public static byte[] Generar(
        string cuenta,
        int anio,
        int mes,
        string moneda,
        IReadOnlyList<CandidatoPago> pagos)
    {
        ArgumentNullException.ThrowIfNull(pagos);
        using var wb = new XLWorkbook();
        EstiloExcel.Marcar(wb);
        var hoja = wb.AddWorksheet(NombreHoja);
        var titulo = hoja.Cell(1, 1);
        titulo.SetValue("Pagos sin movimiento en el banco");
        EstiloExcel.Titulo(titulo);
        hoja.Cell(2, 1).SetValue("Cuenta: " + cuenta);
        hoja.Cell(3, 1).SetValue($"Periodo: {anio:0000}-{mes:00}");
        hoja.Cell(4, 1).SetValue("Moneda: " + moneda);

        // La fila de encabezados queda en la fila 6 y la de datos comienza en la 7.
        for (var i = 0; i < Encabezados.Length; i++)
        {
            var encabezado = hoja.Cell(FilaEncabezado, i + 1);
            encabezado.SetValue(Encabezados[i]);
            EstiloExcel.Encabezado(encabezado);
        }

        // Orden estable: fecha ascendente y, como desempate, el UUID.
        var ordenados = pagos
            .OrderBy(p => p.Fecha)
            .ThenBy(p => p.Uuid, StringComparer.Ordinal)
            .ToList();

        var fila = 7;
        foreach (var pago in ordenados)
        {
            hoja.Cell(fila, 1).SetValue(pago.Uuid);
            hoja.Cell(fila, 2).SetValue(pago.Tipo == TipoPagoCfdi.Complemento ? "Complemento" : "PUE");

            var fecha = hoja.Cell(fila, 3);
            // Converting the date to midnight stores a real Excel date, so the yyyy-mm-dd format
            // applies to it.
            fecha.SetValue(pago.Fecha.ToDateTime(TimeOnly.MinValue));
            fecha.Style.DateFormat.Format = FormatoFecha;

            hoja.Cell(fila, 4).SetValue(pago.Sentido == SentidoMovimientoBanco.Cargo ? "Cargo" : "Abono");

            // A payment without an amount leaves the cell empty and counts as zero in the totals.
            if (pago.ImporteEnMonedaCuenta is { } importe)
            {
                var celda = hoja.Cell(fila, 5);
                celda.SetValue(importe);
                celda.Style.NumberFormat.Format = FormatoImporte;
            }

            hoja.Cell(fila, 6).SetValue(pago.RfcContraparte);
            hoja.Cell(fila, 7).SetValue(pago.NombreContraparte ?? "");

            fila++;
        }

        // With three payments, data fills rows 7 to 9 and the totals go in rows 10 and 11. With
        // none, the totals sit in rows 7 and 8.
        var ultimaFilaDatos = FilaEncabezado + ordenados.Count;
        var filaCargos = ultimaFilaDatos + 1;
        var filaAbonos = ultimaFilaDatos + 2;
        EscribirTotal(hoja, filaCargos, "Total cargos", SentidoMovimientoBanco.Cargo, ordenados);
        EscribirTotal(hoja, filaAbonos, "Total abonos", SentidoMovimientoBanco.Abono, ordenados);

        hoja.SheetView.FreezeRows(FilaEncabezado);
        // With no payments, the filter range shrinks to the header row alone.
        var rangoDatos = hoja.Range(FilaEncabezado, 1, Math.Max(ultimaFilaDatos, FilaEncabezado), Encabezados.Length);
        rangoDatos.SetAutoFilter();
        // Widths are measured only over the header and at most the first 200 data rows, so the
        // title lines and the totals never widen the columns.
        hoja.Columns(1, Encabezados.Length).AdjustToContents(FilaEncabezado, Math.Min(ultimaFilaDatos, 200 + FilaEncabezado));
        foreach (var columna in hoja.Columns(1, Encabezados.Length))
        {
            // Caps at 60 any column widened by long values such as names.
            if (columna.Width > AnchoMaximo) columna.Width = AnchoMaximo;
        }

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    // Fila de total de un sentido: la etiqueta en la primera columna y la suma en
    // la columna del importe, ambas en negrita.
    private static void EscribirTotal(
        IXLWorksheet hoja,
        int fila,
        string etiqueta,
        SentidoMovimientoBanco sentido,
        IReadOnlyList<CandidatoPago> pagos)
    {
        hoja.Cell(fila, 1).SetValue(etiqueta).Style.Font.Bold = true;
        // Payments without an amount add zero.
        var total = pagos.Where(p => p.Sentido == sentido).Sum(p => p.ImporteEnMonedaCuenta ?? 0m);
        var celda = hoja.Cell(fila, 5);
        celda.SetValue(total);
        celda.Style.NumberFormat.Format = FormatoImporte;
        celda.Style.Font.Bold = true;
    }
}
