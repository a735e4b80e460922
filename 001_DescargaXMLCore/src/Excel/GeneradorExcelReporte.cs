using ClosedXML.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Versión Excel de un reporte: las hojas de resumen y el detalle por CFDI, como celdas en
/// vez de un PDF para abrir y copiar.
/// </summary>
public static class GeneradorExcelReporte
{
    public const string ContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private const string FormatoMoneda = "$#,##0.00";
    private const string FormatoConteo = "#,##0";
    private const string FormatoFechaDetalle = "dd/mm/yyyy";

    /// <summary>Ancho máximo de columna, en unidades de carácter.</summary>
    private const double AnchoMaximo = 60;

    /// <summary>Resumen simple: una tabla y el detalle por CFDI.</summary>
    public static byte[] Generar(TablaPdf resumen, IReadOnlyList<DetalleCfdiFila> detalle,
        bool totalConSigno = false)
        => Generar([("Resumen", resumen)], detalle, totalConSigno);

    /// <summary>
    /// Varias tablas, cada una en su propia hoja, y el detalle por CFDI.
    /// </summary>
    public static byte[] Generar(
        IReadOnlyList<(string Nombre, TablaPdf Tabla)> hojas,
        IReadOnlyList<DetalleCfdiFila> detalle,
        bool totalConSigno = false)
        => CrearLibro(hojas, libro => EscribirDetalle(libro.AddWorksheet("Detalle CFDI"),
            detalle, totalConSigno));

    /// <summary>
    /// This builds the summary sheets only, with no detail sheet.
    /// </summary>
    public static byte[] GenerarHojas(IReadOnlyList<(string Nombre, TablaPdf Tabla)> hojas)
        => CrearLibro(hojas, _ => { });

    private static byte[] CrearLibro(
        IReadOnlyList<(string Nombre, TablaPdf Tabla)> hojas,
        Action<XLWorkbook> hojasExtra)
    {
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        foreach (var hoja in hojas)
        {
            // Sheet names come from the caller, and Excel requires them to be unique and at most
            // 31 characters long.
            EscribirResumen(libro.AddWorksheet(hoja.Nombre), hoja.Tabla);
        }

        // This runs after the summary sheets, so any extra sheet comes last in tab order.
        hojasExtra(libro);

        using var ms = new MemoryStream();
        libro.SaveAs(ms);
        return ms.ToArray();
    }

    private static void EscribirResumen(IXLWorksheet hoja, TablaPdf tabla)
    {
        hoja.Cell(1, 1).SetValue(tabla.Titulo);
        EstiloExcel.Titulo(hoja.Cell(1, 1));
        hoja.Cell(2, 1).SetValue(tabla.Subtitulo);

        Encabezados(hoja, 4, tabla.Encabezados);

        // Rows 1 and 2 hold the title and subtitle, row 3 stays blank and the headers sit on row
        // 4, so data starts on row 5.
        var fila = 5;
        foreach (var renglon in tabla.Filas)
        {
            for (var c = 0; c < renglon.Count; c++)
            {
                var celda = hoja.Cell(fila, c + 1);

                if (renglon[c].Numero is { } n)
                {
                    // A number takes precedence over a date, and an explicit Formato takes
                    // precedence over the '$' check on the display text.
                    celda.SetValue(n);
                    // La moneda se detecta por el signo; el resto son conteos.
                    celda.Style.NumberFormat.Format = renglon[c].Formato
                        ?? (renglon[c].Texto.StartsWith('$') ? FormatoMoneda : FormatoConteo);
                }
                else if (renglon[c].Fecha is { } f)
                {
                    celda.SetValue(f);
                    celda.Style.DateFormat.Format = FormatoFechaDetalle;
                }
                else
                {
                    celda.SetValue(renglon[c].Texto);
                }
            }
            fila++;
        }

        // With no rows, the filter covers only the header row 4.
        Terminar(hoja, 4, Math.Max(fila - 1, 4), tabla.Encabezados.Count);

        // La primera columna puede traer una descripción larga: con un ancho fijo el texto
        // se parte hacia abajo en vez de quedar cortado.
        if (tabla.AnchoPrimeraColumnaExcel is { } ancho)
        {
            hoja.Column(1).Width = ancho;
            // Wrapping runs from row 5 to the last data row, and covers at least row 5.
            var sinColumna = hoja.Range(5, 1, Math.Max(fila - 1, 5), 1);
            sinColumna.Style.Alignment.WrapText = true;
            sinColumna.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        }
    }

    private static void EscribirDetalle(IXLWorksheet hoja, IReadOnlyList<DetalleCfdiFila> detalle,
        bool totalConSigno)
    {
        var encabezados = DetalleCfdiExcel.Encabezados;
        Encabezados(hoja, 1, encabezados);

        var fila = 2;
        foreach (var d in detalle)
        {
            var c = 1;
            Texto(hoja.Cell(fila, c++), d.Empresa);
            Texto(hoja.Cell(fila, c++), d.Uuid);
            // The detail sheet uses year-month-day, unlike the day/month/year dates in the summary
            // sheets.
            hoja.Cell(fila, c).SetValue(d.Fecha);
            hoja.Cell(fila, c++).Style.DateFormat.Format = "yyyy-mm-dd";
            Texto(hoja.Cell(fila, c++), d.Tipo);
            Texto(hoja.Cell(fila, c++), d.Lado);
            Texto(hoja.Cell(fila, c++), d.RfcEmisor);
            Texto(hoja.Cell(fila, c++), d.NombreEmisor);
            Texto(hoja.Cell(fila, c++), d.RfcReceptor);
            Texto(hoja.Cell(fila, c++), d.NombreReceptor);
            Texto(hoja.Cell(fila, c++), d.FormaPago);
            Texto(hoja.Cell(fila, c++), d.UsoCfdi);
            Texto(hoja.Cell(fila, c++), d.MetodoPago);
            Texto(hoja.Cell(fila, c++), d.Moneda);
            Numero(hoja.Cell(fila, c++), d.TipoCambio, "0.0000");

            // Los doce montos, en el mismo orden que DetalleCfdiExcel.Encabezados.
            foreach (var monto in Montos(d))
            {
                Numero(hoja.Cell(fila, c++), monto, FormatoMoneda);
            }

            Texto(hoja.Cell(fila, c++), d.Estatus);
            Texto(hoja.Cell(fila, c++), d.EstadoDalriren);
            // This is the last column, so c is not advanced.
            Texto(hoja.Cell(fila, c), d.Excluido);
            fila++;
        }

        var ultimaFila = fila - 1;
        // The total row goes directly below the last data row.
        Texto(hoja.Cell(fila, 1), totalConSigno ? "Total acumulado (las notas de crédito restan)" : "Total");
        hoja.Cell(fila, 1).Style.Font.Bold = true;
        // The totals start under the column headed "Subtotal MXN". That header text and the order
        // of Montos must stay in step with DetalleCfdiExcel.Encabezados.
        var primeraColumna = DetalleCfdiExcel.Encabezados.ToList().IndexOf("Subtotal MXN") + 1;

        // Con signo, los totales se calculan aquí: en la columna del total las notas de
        // crédito (E) restan y los pagos (P) no cuentan.
        if (totalConSigno)
        {
            // There are twelve slots, one per value returned by Montos.
            var acumulado = new decimal[12];
            foreach (var d in detalle)
            {
                var montos = Montos(d).ToArray();
                for (var m = 0; m < montos.Length; m++)
                {
                    var esTotal = m == montos.Length - 1;
                    // Only the last amount, TotalMxn, takes a sign. Credit notes (E) subtract,
                    // payments (P) add nothing, and every other type adds. The other eleven
                    // columns always add. An invoice and a credit note with subtotals and totals
                    // of 100 and 30 give a total of 70, while Subtotal MXN shows 130.
                    var signo = esTotal && d.Tipo == "E" ? -1 : esTotal && d.Tipo == "P" ? 0 : 1;
                    // A missing amount counts as zero.
                    acumulado[m] += signo * (montos[m] ?? 0);
                }
            }

            for (var m = 0; m < acumulado.Length; m++)
            {
                Numero(hoja.Cell(fila, primeraColumna + m), acumulado[m], FormatoMoneda);
                hoja.Cell(fila, primeraColumna + m).Style.Font.Bold = true;
            }
        }
        else if (ultimaFila < 2)
        {
            // Sin filas de datos el rango de SUBTOTAL quedaría invertido; se escriben ceros.
            for (var m = 0; m < 12; m++)
            {
                Numero(hoja.Cell(fila, primeraColumna + m), 0, FormatoMoneda);
                hoja.Cell(fila, primeraColumna + m).Style.Font.Bold = true;
            }
        }
        else
        {
            for (var m = 0; m < 12; m++)
            {
                var celda = hoja.Cell(fila, primeraColumna + m);
                var letra = celda.Address.ColumnLetter;
                // SUBTOTAL, función 109: suma sólo las filas que deja visibles el filtro.
                celda.FormulaA1 = $"SUBTOTAL(109,{letra}2:{letra}{ultimaFila})";
                celda.Style.NumberFormat.Format = FormatoMoneda;
                celda.Style.Font.Bold = true;
            }
        }

        // The range ends at the last data row, so the total row stays outside the filter. With no
        // data rows it covers only the header.
        Terminar(hoja, 1, Math.Max(fila - 1, 1), encabezados.Count);
    }

    private static IEnumerable<decimal?> Montos(DetalleCfdiFila d) =>
    [
        d.SubtotalMxn, d.Iva16, d.Iva8, d.IvaOtrasTasas,
        d.Base16, d.Base8, d.BaseTasa0, d.BaseExenta,
        d.Ieps, d.IvaRetenido, d.IsrRetenido, d.TotalMxn,
    ];

    private static void Encabezados(IXLWorksheet hoja, int fila, IReadOnlyList<string> encabezados)
    {
        for (var c = 0; c < encabezados.Count; c++)
        {
            var celda = hoja.Cell(fila, c + 1);
            Texto(celda, encabezados[c]);
            EstiloExcel.Encabezado(celda);
        }
    }

    private static void Terminar(IXLWorksheet hoja, int filaEncabezado, int ultimaFila, int columnas)
    {
        hoja.SheetView.FreezeRows(filaEncabezado);
        hoja.Range(filaEncabezado, 1, ultimaFila, columnas).SetAutoFilter();

        // Medir todas las filas es lento en un detalle grande; para el ancho basta una
        // muestra de las primeras filas, con el encabezado incluido.
        hoja.Columns(1, columnas).AdjustToContents(filaEncabezado,
            Math.Min(ultimaFila, filaEncabezado + 200));

        // Un ancho desmedido estorba al leer el reporte.
        foreach (var col in hoja.Columns(1, columnas))
        {
            // The cap applies after auto-fit, so no column ends up wider than 60 characters.
            if (col.Width > AnchoMaximo)
            {
                col.Width = AnchoMaximo;
            }
        }
    }

    private static void Texto(IXLCell celda, string valor) => celda.SetValue(valor);

    /// <summary>
    /// A null value leaves the cell empty and unformatted.
    /// </summary>
    private static void Numero(IXLCell celda, decimal? valor, string formato)
    {
        if (valor is not { } n)
        {
            return;
        }
        celda.SetValue(n);
        celda.Style.NumberFormat.Format = formato;
    }
}
