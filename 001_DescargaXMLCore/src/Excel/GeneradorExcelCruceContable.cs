/*
 * Builds a five-sheet .xlsx workbook from a ResultadoCruce and returns its bytes. Generar writes a
 * hand-laid summary sheet, then four table sheets through EscribirTabla. Each table sheet is fed
 * by a lazy row generator that yields lists of Celda values. When more than one base was read, the
 * Auxiliar, Movimientos sin UUID and UUID desconocidos sheets get a leading "Contabilidad" column
 * in both headers (via Con) and rows, so each header list and its row builder must keep the same
 * column order and count.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Convierte el resultado del cruce contabilidad electrónica (<c>ResultadoCruce</c>) en un libro
/// .xlsx de cinco hojas. Reporte nuevo, independiente de los estados de cuenta bancarios:
/// comparte el estilo y los helpers de escritura de Excel, nada más.
/// </summary>
public static class GeneradorExcelCruceContable
{
    /// <summary>
    /// Sheet names double as section labels in the summary's first column, so renaming a sheet also
    /// changes those labels.
    /// </summary>
    public const string NombreResumen = "Resumen";
    public const string NombreAuxiliar = "Auxiliar";
    public const string NombreCfdi = "CFDI";
    public const string NombreSinUuid = "Movimientos sin UUID";
    public const string NombreUuidDesconocidos = "UUID desconocidos";

    private const string FormatoImporte = "#,##0.00";
    private const string FormatoConteo = "#,##0";
    private const string FormatoFecha = "yyyy-mm-dd";
    /// <summary>
    /// Upper bound applied after AdjustToContents on both the summary and the table sheets; wider
    /// auto-fitted columns are clamped to it.
    /// </summary>
    private const double AnchoMaximo = 60;

    public static byte[] Generar(ResultadoCruce resultado, string subtitulo)
    {
        // Computed once and passed to both the header and the row builder of each sheet, so the
        // extra column appears in both or in neither.
        bool multiBase = resultado.BasesLeidas.Count > 1;
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);
        // The order of the AddWorksheet calls sets the tab order, with Resumen first.
        EscribirResumen(libro.AddWorksheet(NombreResumen), resultado, subtitulo);
        EscribirTabla(libro.AddWorksheet(NombreAuxiliar), EncabezadosAuxiliar(multiBase), FilasAuxiliar(resultado, multiBase));
        EscribirTabla(libro.AddWorksheet(NombreCfdi), EncabezadosCfdi, FilasCfdi(resultado));
        EscribirTabla(libro.AddWorksheet(NombreSinUuid), EncabezadosSinUuid(multiBase), FilasSinUuid(resultado, multiBase));
        EscribirTabla(libro.AddWorksheet(NombreUuidDesconocidos), EncabezadosUuid(multiBase), FilasUuid(resultado, multiBase));

        // ToArray copies the saved bytes out of the stream before both using declarations dispose
        // the stream and the workbook.
        using var flujo = new MemoryStream();
        libro.SaveAs(flujo);
        return flujo.ToArray();
    }

    // Los encabezados se publican tal cual los usa el generador.
    public static IReadOnlyList<string> EncabezadosAuxiliar(bool multiBase) => Con(multiBase, [
        "Cuenta", "Nombre", "Agrupador", "Lado", "Renglón",
        "Saldo inicial", "Cargos", "Abonos", "Saldo final", "Cuadre",
        "Saldo inicial ME", "Cargos ME", "Abonos ME", "Saldo final ME",
        "Fecha póliza", "Póliza", "Periodo", "Número movimiento", "Cargo", "Abono", "Importe ME",
        "Concepto", "Concepto póliza", "Referencia", "UUID", "Origen UUID", "Toca banco"]);

    public static IReadOnlyList<string> EncabezadosSinUuid(bool multiBase) => Con(multiBase, [
        "Cuenta", "Nombre", "Grupo", "Lado",
        "Fecha póliza", "Póliza", "Periodo", "Número movimiento", "Cargo", "Abono", "Importe ME",
        "Concepto", "Concepto póliza", "Referencia", "Toca banco"]);

    public static IReadOnlyList<string> EncabezadosUuid(bool multiBase) => Con(multiBase, [
        "UUID", "Estado", "Fecha póliza", "Póliza", "Periodo", "Toca banco", "Nivel", "Cuentas", "Cargo", "Abono"]);

    /// <summary>
    /// For example, EncabezadosUuid(true) yields 11 columns starting with "Contabilidad", while
    /// EncabezadosUuid(false) yields the plain 10.
    /// </summary>
    private static IReadOnlyList<string> Con(bool multiBase, string[] columnas) =>
        multiBase ? ["Contabilidad", .. columnas] : columnas;

    // ---- Resumen ----

    private static void EscribirResumen(IXLWorksheet hoja, ResultadoCruce r, string subtitulo)
    {
        hoja.Cell(1, 1).SetValue("Cruce contable");
        EstiloExcel.Titulo(hoja.Cell(1, 1));
        hoja.Cell(2, 1).SetValue(subtitulo);

        // Row 3 stays blank as a gap below the title and subtitle.
        int fila = 4;
        // Without figures, the sheet gets only the message, or the default text, in A4. The method
        // then returns before any table, warning or column-width step.
        if (!r.TieneCifras)
        {
            hoja.Cell(fila, 1).SetValue(r.Mensaje ?? "Sin cifras para este rango.");
            return;
        }

        // First block: one row per group in columns A–G.
        Encabezados(hoja, fila, ["Grupo", "Lado", "Cuentas", "Saldo inicial", "Cargos", "Abonos", "Saldo final"]);
        fila++;
        foreach (TotalGrupoCruce g in r.Resumen.Grupos)
        {
            Texto(hoja.Cell(fila, 1), g.Grupo);
            Texto(hoja.Cell(fila, 2), EtiquetasCruceContable.Lado(g.Lado));
            Numero(hoja.Cell(fila, 3), g.Cuentas, FormatoConteo);
            Numero(hoja.Cell(fila, 4), g.SaldoInicial, FormatoImporte);
            Numero(hoja.Cell(fila, 5), g.Cargos, FormatoImporte);
            Numero(hoja.Cell(fila, 6), g.Abonos, FormatoImporte);
            Numero(hoja.Cell(fila, 7), g.SaldoFinal, FormatoImporte);
            fila++;
        }

        // A blank row separates the group block from the section block.
        fila++;
        Encabezados(hoja, fila, ["Sección", "Concepto", "Conteo", "Importe MXN"]);
        fila++;
        foreach (TotalCfdiCruce g in r.Resumen.Cfdis)
        {
            // Renglon takes the row counter by ref, so each call writes one row and advances it.
            Renglon(hoja, ref fila, NombreCfdi,
                $"{g.Sentido} {g.Tipo} — {EtiquetasCruceContable.Estado(g.Estado)}", g.Conteo, g.TotalMxn);
        }
        // A null count leaves column C empty and a null amount leaves D empty; the next two rows
        // fill only D.
        Renglon(hoja, ref fila, NombreSinUuid, "Movimientos del auxiliar sin UUID", r.Resumen.MovimientosSinUuid, null);
        Renglon(hoja, ref fila, NombreSinUuid, "Cargos sin UUID", conteo: null, r.Resumen.CargosSinUuid);
        Renglon(hoja, ref fila, NombreSinUuid, "Abonos sin UUID", conteo: null, r.Resumen.AbonosSinUuid);
        Renglon(hoja, ref fila, NombreUuidDesconocidos,
            "UUID distintos de pólizas sin CFDI vigente", r.Resumen.UuidDesconocidos, null);
        Renglon(hoja, ref fila, NombreUuidDesconocidos, "Renglones UUID-póliza", r.Resumen.UuidRenglones, null);
        Renglon(hoja, ref fila, NombreUuidDesconocidos, "Cancelados", r.Resumen.Cancelados, null);
        Renglon(hoja, ref fila, NombreUuidDesconocidos, "Sin XML", r.Resumen.SinXml, null);
        Renglon(hoja, ref fila, NombreUuidDesconocidos, "Solo en el ADD", r.Resumen.SoloEnAdd, null);
        Renglon(hoja, ref fila, NombreAuxiliar, "Cuentas en el auxiliar", r.Resumen.CuentasAuxiliar, null);
        Renglon(hoja, ref fila, NombreAuxiliar, "Cuentas con saldos sin cuadrar", r.Resumen.CuentasSinCuadrar, null);

        // Los avisos de las bases pasan por TextosBaseContable; después van los del cruce.
        List<string> avisos = [.. r.AvisosBases.Select(a => TextosBaseContable.Aviso(a, "Revisa la sección Contabilidad de la empresa.")),
            .. r.Avisos.Select(a => a.Texto)];
        // The warnings block, preceded by a blank row, appears only when at least one warning
        // exists. Base warnings come before the cruce's own.
        if (avisos.Count > 0)
        {
            fila++;
            Encabezados(hoja, fila, ["Avisos"]);
            fila++;
            foreach (string aviso in avisos)
            {
                Texto(hoja.Cell(fila, 1), aviso);
                fila++;
            }
        }

        // Auto-fit covers every written row of columns A–G, then widths are clamped to
        // AnchoMaximo.
        hoja.Columns(1, 7).AdjustToContents();
        foreach (IXLColumn columna in hoja.Columns(1, 7))
        {
            if (columna.Width > AnchoMaximo) columna.Width = AnchoMaximo;
        }
    }

    /// <summary>
    /// Writes section and concept as text. The count gets FormatoConteo only when present, and the
    /// amount goes through Numero, which skips null.
    /// </summary>
    private static void Renglon(IXLWorksheet hoja, ref int fila, string seccion, string concepto,
        int? conteo, decimal? importe)
    {
        Texto(hoja.Cell(fila, 1), seccion);
        Texto(hoja.Cell(fila, 2), concepto);
        if (conteo is int n) Numero(hoja.Cell(fila, 3), n, FormatoConteo);
        Numero(hoja.Cell(fila, 4), importe, FormatoImporte);
        fila++;
    }

    // ---- Hojas de tabla (spill) ----

    private static void EscribirTabla(IXLWorksheet hoja, IReadOnlyList<string> encabezados,
        IEnumerable<IReadOnlyList<Celda>> filas)
    {
        // Headers go in row 1 and data starts in row 2. Cells are written left to right in list
        // order, so a row's positions must match the header positions.
        Encabezados(hoja, 1, encabezados);
        int fila = 2;
        foreach (IReadOnlyList<Celda> celdas in filas)
        {
            for (int i = 0; i < celdas.Count; i++)
            {
                celdas[i].Escribir(hoja.Cell(fila, i + 1));
            }
            fila++;
        }
        // With no data rows fila stays 2, giving ultimaFila 1, the header row, so Terminar adds no
        // autofilter.
        Terminar(hoja, 1, ultimaFila: Math.Max(fila - 1, 1), encabezados.Count);
    }

    // ---- Filas ----

    private static IEnumerable<IReadOnlyList<Celda>> FilasAuxiliar(ResultadoCruce r, bool multiBase)
    {
        // Each account yields one "Saldos" row followed by one "Movimiento" row per movement.
        foreach (CuentaAuxiliarCruce cuenta in r.Cuentas)
        {
            List<Celda> saldos = [];
            if (multiBase) saldos.Add(Celda.T(cuenta.Base));
            saldos.AddRange([
                Celda.T(cuenta.Codigo), Celda.T(cuenta.Nombre), Celda.T(cuenta.CodigoAgrupador),
                Celda.T(EtiquetasCruceContable.Lado(cuenta.Lado)), Celda.T("Saldos"),
                Celda.N(cuenta.SaldoInicial), Celda.N(cuenta.Cargos), Celda.N(cuenta.Abonos), Celda.N(cuenta.SaldoFinal),
                Celda.T(EtiquetasCruceContable.Cuadre(cuenta)),
                Celda.N(cuenta.SaldoInicialMe), Celda.N(cuenta.CargosMe), Celda.N(cuenta.AbonosMe), Celda.N(cuenta.SaldoFinalMe),
            ]);
            // 14 balance cells plus these 13 blanks give the 27 auxiliary columns, so the movement
            // columns stay empty on the balances row.
            saldos.AddRange(Enumerable.Repeat(Celda.Vacia, 13));
            yield return saldos;

            foreach (MovimientoCruce m in cuenta.Movimientos)
            {
                List<Celda> mov = [];
                // Movement rows take the base from the movement, while the balances row takes it
                // from the account.
                if (multiBase) mov.Add(Celda.T(m.Base));
                mov.AddRange([
                    Celda.T(cuenta.Codigo), Celda.T(cuenta.Nombre), Celda.T(cuenta.CodigoAgrupador),
                    Celda.T(EtiquetasCruceContable.Lado(cuenta.Lado)), Celda.T("Movimiento"),
                ]);
                // These 9 blanks skip the balance, cuadre and foreign-currency balance columns, so
                // movement data starts under "Fecha póliza": 5 + 9 + 13 = 27 cells.
                mov.AddRange(Enumerable.Repeat(Celda.Vacia, 9));
                // The foreign-currency amount is passed as null for non-foreign-currency accounts,
                // which leaves that cell blank.
                mov.AddRange([
                    Celda.D(m.FechaPoliza), Celda.T(EtiquetasCruceContable.Poliza(m.TipoPoliza, m.Folio)),
                    Celda.T(EtiquetasCruceContable.Periodo(m.Periodo, m.PeriodoTexto)), Celda.N(m.NumMovto),
                    Celda.N(m.Cargo), Celda.N(m.Abono), Celda.N(cuenta.EsMonedaExtranjera ? m.ImporteMe : null),
                    Celda.T(m.Concepto), Celda.T(m.ConceptoPoliza), Celda.T(m.Referencia), Celda.T(m.Uuid),
                    Celda.T(EtiquetasCruceContable.Origen(m.OrigenUuid)), Celda.T(m.TocaBanco ? "Sí" : "No"),
                ]);
                yield return mov;
            }
        }
    }

    /// <summary>
    /// No "Contabilidad" column here. The 22 cells follow EncabezadosCfdi, and null payment method
    /// or series-folio become "", which Escribir leaves blank.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Celda>> FilasCfdi(ResultadoCruce r)
    {
        foreach (CfdiCruce c in r.Cfdis)
        {
            yield return
            [
                Celda.T(c.Sentido), Celda.T(c.Tipo), Celda.T(c.MetodoPago ?? ""), Celda.T(c.SerieFolio ?? ""),
                Celda.T(c.Uuid), Celda.D(c.Fecha), Celda.D(c.FechaPago), Celda.T(c.RfcContraparte),
                Celda.T(c.NombreContraparte), Celda.T(c.Moneda), Celda.N(c.Total), Celda.N(c.TotalMxn),
                Celda.T(EtiquetasCruceContable.Estado(c.Estado)), Celda.T(EtiquetasCruceContable.Via(c.Via)),
                Celda.N(c.PagadoBanco), Celda.N(c.PorLiquidar), Celda.N(c.PagadoBancoMxn), Celda.N(c.PorLiquidarMxn),
                Celda.T(c.EsNotaCredito ? "Sí" : "No"), Celda.T(c.ComplementoEnBanco ? "Sí" : "No"),
                Celda.T(EtiquetasCruceContable.Polizas(c.Polizas)), Celda.T(EtiquetasCruceContable.Polizas(c.PolizasVia)),
            ];
        }
    }

    /// <summary>
    /// 15 cells matching EncabezadosSinUuid. A foreign-currency amount of exactly 0 is shown as an
    /// empty cell rather than 0.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Celda>> FilasSinUuid(ResultadoCruce r, bool multiBase)
    {
        foreach (MovimientoCruce m in r.MovimientosSinUuid)
        {
            List<Celda> fila = [];
            if (multiBase) fila.Add(Celda.T(m.Base));
            fila.AddRange([
                Celda.T(m.CodigoCuenta), Celda.T(m.NombreCuenta), Celda.T(m.Grupo), Celda.T(EtiquetasCruceContable.Lado(m.Lado)),
                Celda.D(m.FechaPoliza), Celda.T(EtiquetasCruceContable.Poliza(m.TipoPoliza, m.Folio)),
                Celda.T(EtiquetasCruceContable.Periodo(m.Periodo, m.PeriodoTexto)), Celda.N(m.NumMovto),
                Celda.N(m.Cargo), Celda.N(m.Abono), Celda.N(m.ImporteMe == 0 ? null : m.ImporteMe),
                Celda.T(m.Concepto), Celda.T(m.ConceptoPoliza), Celda.T(m.Referencia), Celda.T(m.TocaBanco ? "Sí" : "No"),
            ]);
            yield return fila;
        }
    }

    /// <summary>
    /// Charges and credits are summed separately by EsCargo; for example, accounts of 100 as charge
    /// and 40 as credit give Cargo 100 and Abono 40. With no accounts, both cells stay empty
    /// instead of showing 0.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Celda>> FilasUuid(ResultadoCruce r, bool multiBase)
    {
        foreach (UuidDesconocidoCruce u in r.UuidsDesconocidos)
        {
            List<Celda> fila = [];
            if (multiBase) fila.Add(Celda.T(u.Base));
            fila.AddRange([
                Celda.T(u.Uuid), Celda.T(EtiquetasCruceContable.EstadoUuid(u.Estado)), Celda.D(u.FechaPoliza),
                Celda.T(EtiquetasCruceContable.Poliza(u.TipoPoliza, u.Folio)),
                Celda.T(EtiquetasCruceContable.Periodo(u.Periodo, u.PeriodoTexto)), Celda.T(u.TocaBanco ? "Sí" : "No"),
                Celda.T(EtiquetasCruceContable.NivelUuid(u)), Celda.T(EtiquetasCruceContable.Cuentas(u.Cuentas)),
                Celda.N(u.Cuentas.Count == 0 ? null : u.Cuentas.Where(c => c.EsCargo).Sum(c => c.Importe)),
                Celda.N(u.Cuentas.Count == 0 ? null : u.Cuentas.Where(c => !c.EsCargo).Sum(c => c.Importe)),
            ]);
            yield return fila;
        }
    }

    // ---- Escritura ----

    public static readonly IReadOnlyList<string> EncabezadosCfdi =
    [
        "Sentido", "Tipo", "Método de pago", "Serie-Folio", "UUID", "Fecha", "Fecha de pago", "RFC contraparte",
        "Nombre contraparte", "Moneda", "Total", "Total MXN", "Estado", "Vía",
        "Pagado al banco", "Por liquidar", "Pagado al banco MXN", "Por liquidar MXN",
        "Nota de crédito", "Complemento pagado en banco", "Pólizas", "Pólizas por vía"
    ];

    /// <summary>
    /// Each factory sets one value. Escribir checks number, then date, then text, so at most one of
    /// them reaches the cell.
    /// </summary>
    private readonly record struct Celda(string? Txt, decimal? Num, DateTime? Fec)
    {
        /// <summary>
        /// All three fields are null, so Escribir writes nothing and the cell stays blank.
        /// </summary>
        public static readonly Celda Vacia = default;

        public static Celda T(string texto) => new(texto, null, null);
        public static Celda N(decimal? valor) => new(null, valor, null);
        public static Celda N(int valor) => new(null, valor, null);
        public static Celda D(DateTime? fecha) => new(null, null, fecha);

        public void Escribir(IXLCell celda)
        {
            // Every numeric cell on table sheets, including those from the int overload, gets
            // FormatoImporte.
            if (Num is { } n) { celda.SetValue(n); celda.Style.NumberFormat.Format = FormatoImporte; return; }
            if (Fec is { } f) { celda.SetValue(f); celda.Style.DateFormat.Format = FormatoFecha; return; }
            // Null or empty text leaves the cell untouched.
            if (!string.IsNullOrEmpty(Txt)) celda.SetValue(Txt);
        }
    }

    private static void Encabezados(IXLWorksheet hoja, int fila, IReadOnlyList<string> encabezados)
    {
        for (int i = 0; i < encabezados.Count; i++)
        {
            IXLCell celda = hoja.Cell(fila, i + 1);
            celda.SetValue(encabezados[i]);
            EstiloExcel.Encabezado(celda);
        }
    }

    private static void Terminar(IXLWorksheet hoja, int filaEncabezado, int ultimaFila, int columnas)
    {
        // Freezes the header row so it stays visible while scrolling.
        hoja.SheetView.FreezeRows(filaEncabezado);
        // The autofilter is added only when at least one data row exists below the header.
        if (ultimaFila > filaEncabezado)
            hoja.Range(filaEncabezado, 1, ultimaFila, columnas).SetAutoFilter();
        // Auto-fit measures only the header and up to 200 following rows; with 1,000 data rows it
        // reads rows 1–201.
        hoja.Columns(1, columnas).AdjustToContents(filaEncabezado, Math.Min(ultimaFila, filaEncabezado + 200));
        foreach (IXLColumn columna in hoja.Columns(1, columnas))
        {
            if (columna.Width > AnchoMaximo) columna.Width = AnchoMaximo;
        }
    }

    private static void Texto(IXLCell celda, string valor) => celda.SetValue(valor);

    /// <summary>
    /// Converts the int to decimal so counts share the nullable overload's formatting path.
    /// </summary>
    private static void Numero(IXLCell celda, int valor, string formato)
        => Numero(celda, (decimal)valor, formato);

    private static void Numero(IXLCell celda, decimal? valor, string formato)
    {
        // A null value leaves the cell empty and unformatted.
        if (valor is null) return;
        celda.SetValue(valor.Value);
        celda.Style.NumberFormat.Format = formato;
    }
}
