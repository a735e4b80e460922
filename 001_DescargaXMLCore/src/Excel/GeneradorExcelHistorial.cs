using ClosedXML.Excel;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Construye la hoja de Excel del Historial de CFDI (solo lectura).
/// </summary>
/// <remarks>
/// Las columnas se fijan a partir de las claves indicadas: la salida
/// coincide columna a columna con las claves, en el mismo orden. Se
/// conservan números como número (decimales) y fechas como fecha.
/// </remarks>
public static class GeneradorExcelHistorial
{
    // Completo clásico: las columnas del historial más la póliza opcional.
    private static IReadOnlyList<string> ClavesClasicas(bool conPoliza)
    {
        // Key order for the classic layout; output columns follow it after the UUID, Serie and
        // Folio block.
        List<string> claves =
        [
            "empresa", "sentido", "tipo", "emisor", "receptor", "fecha",
            "forma", "uso", "metodo", "moneda", "tc",
            "subtotal", "trasladados", "retenidos", "total",
            "subtotalMxn", "trasladadosMxn", "retenidosMxn", "totalMxn",
        ];
        // Póliza goes after the MXN totals and before Estatus and Estado, so those two shift one
        // column right when it is on.
        if (conPoliza)
        {
            claves.Add("poliza");
        }
        claves.Add("estatus");
        claves.Add("estado");
        return claves;
    }

    /// <summary>
    /// Identity columns always come first. Repeated keys are dropped (first one wins), unknown keys
    /// are skipped, and one key may add several columns (emisor adds RFC and name). An empty key
    /// list gives only the three identity columns.
    /// </summary>
    private static IReadOnlyList<ColumnaExcel> Columnas(
        IReadOnlyList<string> claves) =>
        Identidad.Concat(claves.Distinct()
                .Where(PorClave.ContainsKey)
                .SelectMany(k => PorClave[k]))
            .ToList();

    /// <summary>
    /// Encabezados de la salida en el mismo orden de columna.
    /// </summary>
    public static IReadOnlyList<string> Encabezados(bool conPoliza) =>
        Encabezados(ClavesClasicas(conPoliza));

    /// <summary>
    /// Encabezados de la salida según las columnas elegidas (las
    /// desconocidas se ignoran).
    /// </summary>
    public static IReadOnlyList<string> Encabezados(IReadOnlyList<string> claves) =>
        Columnas(claves).Select(c => c.Encabezado).ToList();

    /// <summary>
    /// Genera la hoja con el formato del historial completo clásico
    /// (<see cref="ClavesClasicas"/>).
    /// </summary>
    public static byte[] Generar(
        IReadOnlyList<FilaHistorial> filas, bool conPoliza) =>
        Generar(filas, ClavesClasicas(conPoliza));

    /// <summary>
    /// Genera la hoja con las columnas indicadas (<see cref="Encabezados(IReadOnlyList{string})"/>).
    /// </summary>
    public static byte[] Generar(
        IReadOnlyList<FilaHistorial> filas, IReadOnlyList<string> claves)
    {
        using XLWorkbook libro = new();
        EstiloExcel.Marcar(libro);
        IXLWorksheet hoja = libro.AddWorksheet("Historial");
        IReadOnlyList<ColumnaExcel> columnas = Columnas(claves);

        // Headers fill row 1. Data starts at row 2, so row number = data index + 2.
        for (int col = 0; col < columnas.Count; col++)
        {
            IXLCell celda = hoja.Cell(1, col + 1);
            celda.SetValue(columnas[col].Encabezado);
            EstiloExcel.Encabezado(celda);
        }

        int fila = 2;
        foreach (FilaHistorial f in filas)
        {
            for (int col = 0; col < columnas.Count; col++)
            {
                // Each column writes from the whole row object, so the cell order is the column
                // order.
                columnas[col].Escribir(hoja.Cell(fila, col + 1), f);
            }
            fila++;
        }

        // Cabecera fija y filtros en todo el rango de datos.
        int ultimaFila = Math.Max(fila - 1, 1);
        hoja.SheetView.FreezeRows(1);
        // With no data rows, ultimaFila stays 1, so the filter covers only the header instead of
        // an inverted range.
        hoja.Range(1, 1, ultimaFila, columnas.Count).SetAutoFilter();

        // Anchos según contenido, tope 60.
        hoja.Columns(1, columnas.Count)
            .AdjustToContents(1, Math.Min(ultimaFila, 200 + 1));
        // Widths are measured on the header plus the first 200 data rows only. With 5,000 rows,
        // only rows 1 to 201 count. Any width above AnchoMaximo is then cut down to it.
        foreach (IXLColumn col in hoja.Columns(1, columnas.Count))
        {
            if (col.Width > AnchoMaximo)
            {
                col.Width = AnchoMaximo;
            }
        }

        using MemoryStream flujo = new();
        libro.SaveAs(flujo);
        // The workbook is disposed when the method returns, so the caller gets only the saved
        // bytes.
        return flujo.ToArray();
    }

    // RFCs y folios se guardan como TEXTO: el número los degradaría (ceros
    // a la izquierda, notación científica en folios largos).
    private static void Texto(IXLCell celda, string valor) => celda.SetValue(valor);

    /// <summary>
    /// The date is stored as a real date value so Excel can sort and filter it. Any time part stays
    /// in the value but the format hides it.
    /// </summary>
    private static void Fecha(IXLCell celda, DateTime valor)
    {
        celda.SetValue(valor);
        celda.Style.DateFormat.Format = FormatoFecha;
    }

    private static void Numero(IXLCell celda, decimal? valor, string formato)
    {
        // A null amount leaves the cell empty with no number format, so a missing value never
        // shows as 0.00.
        if (valor is not decimal v)
        {
            return;
        }
        celda.SetValue(v);
        celda.Style.NumberFormat.Format = formato;
    }

    // El bloque identidad que siempre va al principio.
    private static readonly ColumnaExcel[] Identidad =
    [
        new("UUID", (c, f) => Texto(c, f.Uuid)),
        new("Serie", (c, f) => Texto(c, f.Serie)),
        new("Folio", (c, f) => Texto(c, f.Folio)),
    ];

    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer. "Fecha" does not match "fecha" and is
    /// ignored. Keys outside the classic list reach the sheet only through the overload that takes
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, ColumnaExcel[]> PorClave = new()
    {
        ["empresa"] = [new("Empresa", (c, f) => Texto(c, f.Empresa))],
        ["sentido"] = [new("Emitida/Recibida", (c, f) => Texto(c, f.Sentido))],
        ["tipo"] = [new("Tipo", (c, f) => Texto(c, f.Tipo))],
        ["emisor"] =
        [
            new("RFC emisor", (c, f) => Texto(c, f.RfcEmisor)),
            new("Nombre emisor", (c, f) => Texto(c, f.NombreEmisor)),
        ],
        ["receptor"] =
        [
            new("RFC receptor", (c, f) => Texto(c, f.RfcReceptor)),
            new("Nombre receptor", (c, f) => Texto(c, f.NombreReceptor)),
        ],
        ["fecha"] =
        [
            new("Fecha", (c, f) => Fecha(c, f.Fecha)),
            new("Fecha emisión", (c, f) => Fecha(c, f.FechaEmision)),
        ],
        ["forma"] = [new("Forma de pago", (c, f) => Texto(c, f.FormaPago))],
        ["uso"] = [new("Uso del CFDI", (c, f) => Texto(c, f.UsoCfdi))],
        ["metodo"] = [new("Método", (c, f) => Texto(c, f.MetodoPago))],
        ["moneda"] = [new("Moneda", (c, f) => Texto(c, f.Moneda))],
        ["tc"] = [new(
            "T.C.",
            (c, f) => Numero(c, f.TipoCambio, FormatoTipoCambio))],
        ["subtotal"] =
            [new("Subtotal", (c, f) => Numero(c, f.Subtotal, FormatoImporte))],
        ["trasladados"] =
            [new("Imp. trasladados", (c, f) => Numero(c, f.ImpuestosTrasladados, FormatoImporte))],
        ["retenidos"] =
            [new("Imp. retenidos", (c, f) => Numero(c, f.ImpuestosRetenidos, FormatoImporte))],
        ["total"] =
            [new("Total", (c, f) => Numero(c, f.Total, FormatoImporte))],
        ["subtotalMxn"] =
            [new("Subtotal MXN", (c, f) => Numero(c, f.SubtotalMxn, FormatoImporte))],
        ["trasladadosMxn"] =
            [new("Imp. tras. MXN", (c, f) => Numero(c, f.ImpuestosTrasladadosMxn, FormatoImporte))],
        ["retenidosMxn"] =
            [new("Imp. ret. MXN", (c, f) => Numero(c, f.ImpuestosRetenidosMxn, FormatoImporte))],
        ["totalMxn"] =
            [new("Total MXN", (c, f) => Numero(c, f.TotalMxn, FormatoImporte))],
        ["ivaTrasladadoMxn"] =
            [new("IVA trasladado", (c, f) => Numero(c, f.IvaTrasladadoMxn, FormatoImporte))],
        ["iepsTrasladadoMxn"] =
            [new("IEPS trasladado", (c, f) => Numero(c, f.IepsTrasladadoMxn, FormatoImporte))],
        ["isrRetenidoMxn"] =
            [new("ISR retenido", (c, f) => Numero(c, f.IsrRetenidoMxn, FormatoImporte))],
        ["ivaRetenidoMxn"] =
            [new("IVA retenido", (c, f) => Numero(c, f.IvaRetenidoMxn, FormatoImporte))],
        ["tipoRetencion"] =
            [new("Tipo de retención", (c, f) => Texto(c, f.TipoRetencion))],
        ["tipoIeps"] = [new("Tipo de IEPS", (c, f) => Texto(c, f.TipoIeps))],
        ["iepsEstimadoMxn"] =
            [new("IEPS estimado", (c, f) => Numero(c, f.IepsEstimadoMxn, FormatoImporte))],
        ["poliza"] =
        [
            // La póliza se da como referencia (texto), no como monto.
            new("Póliza", (c, f) => Texto(c, f.Poliza)),
        ],
        ["estatus"] = [new("Estatus", (c, f) => Texto(c, f.Estatus))],
        ["fechaCancelacion"] = [new(
            "Fecha de cancelación",
            (c, f) => Texto(c, f.FechaCancelacion))],
        ["sustituidoPor"] = [new(
            "Sustituido por",
            (c, f) => Texto(c, f.SustituidoPor))],
        ["motivoCancelacion"] = [new(
            "Motivo de cancelación",
            (c, f) => Texto(c, f.MotivoCancelacion))],
        ["estado"] = [new("Estado en el ADD", (c, f) => Texto(c, f.EstadoAdd))],
        ["observaciones"] = [
            new("Observaciones", (c, f) => Texto(c, f.Observaciones)),
        ],
        ["intentos"] = [
            new("Intentos", (c, f) => c.SetValue(f.Intentos)),
        ],
        ["error"] = [new("Último error", (c, f) => Texto(c, f.UltimoError))],
    };

    // Formatos de número: el tipo de cambio a 6 decimales como número y
    // los montos con miles y 2 decimales.
    private const string FormatoImporte = "#,##0.00";
    /// <summary>
    /// For example, 17.5 shows as 17.500000.
    /// </summary>
    private const string FormatoTipoCambio = "0.000000";
    /// <summary>
    /// In Excel format codes, "mm" between year and day means month.
    /// </summary>
    private const string FormatoFecha = "yyyy-mm-dd";

    /// <summary>
    /// Width in Excel column-width units.
    /// </summary>
    private const double AnchoMaximo = 60;

    /// <summary>
    /// Escribir gets the target cell and the row, and sets both the value and the format.
    /// </summary>
    private sealed record ColumnaExcel(
        string Encabezado, Action<IXLCell, FilaHistorial> Escribir);
}
