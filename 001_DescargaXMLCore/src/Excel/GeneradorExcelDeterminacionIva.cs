using ClosedXML.Excel;

using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Diot;
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Excel;

// El Excel de IVA no es un reporte más de la familia: es lo que se lleva a
// un despacho, asi que la determinación se entrega con FORMULAS y no con
// numeros pegado, para que el contador pueda auditar de donde sale cada
// centavo. Los agregados por lado salen de SUMIFS sobre las hojas de
// renglones, y la determinación llega ahi.

public static class GeneradorExcelDeterminacionIva
{
    private const string FormatoMoneda = "$#,##0.00";
    private const string FormatoFactor = "0.0000";
    private const string FormatoFecha = "yyyy-mm-dd";
    private const double AnchoMaximo = 60;

    // El nombre lleva el mes al que corresponde la determinación.
    public static string NombreArchivo(string rfc, int anio, int mes)
        => $"IVA_{rfc}_{anio}{mes:00}.xlsx";

    /// <summary>
    /// The summary sheet is added first so it opens as the first tab, but it is filled last: its
    /// formulas need the row counts of Emitidos and Recibidos and the ranges returned by
    /// EscribirRetenciones.
    /// </summary>
    public static byte[] Generar(
        EncabezadoExcelIva encabezado, DeterminacionMes d,
        IReadOnlyList<LlegadaTarde> tarde, ResultadoDiot? diot = null)
    {
        // The workbook is disposed at the end of the method, after SaveAs has written it to the
        // stream.
        using var libro = new XLWorkbook();
        EstiloExcel.Marcar(libro);

        var r = d.Resultado;
        var emitidos = r.Renglones.Where(x => x.Renglon.Lado == LadoIva.Emitido).ToList();
        var recibidos = r.Renglones.Where(x => x.Renglon.Lado == LadoIva.Recibido).ToList();

        var hDet = libro.AddWorksheet("Determinación");
        var columnasEmitidos = ColumnasEmitidos();
        // Each column list is built once and used both to write its sheet and to resolve the
        // formula ranges, so headers and formula references cannot drift apart.
        var columnasRecibidos = ColumnasRecibidos(r.Metodo);

        // --- hojas de renglones -------------------------------------------
        var hEmitidos = libro.AddWorksheet("Emitidos");
        var hRecibidos = libro.AddWorksheet("Recibidos");
        // Both tables must start at row 1, because Rango assumes the header is in row 1 and the
        // data starts at row 2.
        EscribirTabla(hEmitidos, 1, columnasEmitidos, emitidos);
        EscribirTabla(hRecibidos, 1, columnasRecibidos, recibidos);

        // --- pagos: son el puente entre los dos tiempos y lo que el
        // contador tiene que poder mirar completo, lado, complemento,
        // proporcional, la diferencia y cual se uso ---------------------
        var pagos = r.Renglones.Where(x => x.Renglon.Tipo == "P").ToList();
        // Rows of type "P" from both sides go here, and the same rows also appear in Emitidos or
        // Recibidos according to their side.
        EscribirPagos(libro.AddWorksheet("Pagos"), pagos);

        // --- notas PPD: la decisión tomada y el estado de pago que se vio
        // al decidir, junto con los CFDI llegados tarde -------------------
        var hNotas = libro.AddWorksheet("Notas sobre PPD");
        EscribirNotas(hNotas, d.NotasPpd, tarde);

        // --- retenciones: el origen exacto del diferido, para que el
        // contador verifique por que salio ese numero ---------------------
        var hRet = libro.AddWorksheet("Retenciones");
        var texRetenciones = EscribirRetenciones(hRet, r);

        // --- factor -------------------------------------------------------
        var hFactor = libro.AddWorksheet("Factor");
        EscribirFactor(hFactor, r, d.Cierre?.OrigenFactor);

        var hAvisos = libro.AddWorksheet("Avisos");
        EscribirAvisos(hAvisos, r.Avisos);

        // --- DIOT: solo cuando se recibe ----------------------------------
        if (diot != null)
        {
            EscribirDiot(libro.AddWorksheet("DIOT"), diot);
        }

        // --- determinación con formulas -----------------------------------
        // Las celdas SUMIFS se arman con el rango real de cada hoja.

        EscribirDeterminacion(hDet, encabezado, d,
            Rango("Emitidos", columnasEmitidos.Select(c => c.Encabezado).ToList(), emitidos.Count),
            Rango("Recibidos", columnasRecibidos.Select(c => c.Encabezado).ToList(), recibidos.Count),
            texRetenciones);

        // Pie de página del cálculo
        foreach (var hoja in libro.Worksheets)
        {
            // This runs after every sheet has been added, DIOT included, so each printed page
            // carries the text.
            hoja.PageSetup.Footer.Center.AddText(
                "Este cálculo se hizo con la información cargada en Control Agent. En ninguna forma sustituye la revisión de un contador.");
        }

        using var ms = new MemoryStream();
        libro.SaveAs(ms);
        // ToArray copies the buffer, so the returned bytes stay valid after the stream is
        // disposed.
        return ms.ToArray();
    }


    // --- determinación con formulas -------------------------------------------

    private static void EscribirDeterminacion(
        IXLWorksheet hoja, EncabezadoExcelIva e, DeterminacionMes d,
        Func<string, string> emitidos, Func<string, string> recibidos,
        (string Retenciones, string RetencionesOtras) retenciones)
    {
        var r = d.Resultado;
        hoja.Cell(1, 1).SetValue(e.RazonSocial); EstiloExcel.Titulo(hoja.Cell(1, 1));
        hoja.Cell(2, 1).SetValue("RFC"); hoja.Cell(2, 2).SetValue(e.Rfc);
        hoja.Cell(3, 1).SetValue("Mes"); hoja.Cell(3, 2).SetValue($"{e.Anio}-{e.Mes:00}");
        hoja.Cell(4, 1).SetValue("Método"); hoja.Cell(4, 2).SetValue(TextosIva.Metodo(r.Metodo));
        hoja.Cell(5, 1).SetValue("Factor");
        hoja.Cell(5, 2).SetValue(r.Factor); hoja.Cell(5, 2).Style.NumberFormat.Format = FormatoFactor;
        hoja.Cell(5, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        hoja.Cell(5, 3).SetValue(OrigenFactor(r, d.Cierre?.OrigenFactor));
        hoja.Cell(6, 1).SetValue("Estado");
        hoja.Cell(6, 2).SetValue(
            d.Version is int ver ? $"{e.Estado} (versión {ver})" : e.Estado);
        hoja.Cell(6, 3).SetValue($"Generado el {e.Generado:yyyy-MM-dd HH:mm}");

        // --- Texto obligatorio -------------------------------------------
        hoja.Range(8, 1, 8, 4).Merge();
        hoja.Cell(8, 1).SetValue(
            "Este cálculo se hizo con la información cargada en Control Agent. En ninguna forma sustituye la revisión de un contador.");
        hoja.Cell(8, 1).Style.Font.Bold = true;
        hoja.Cell(8, 1).Style.Alignment.WrapText = true;   // en negrillas y visible
        hoja.Row(8).Height = 32;

        // --- la determinación, renglón por renglón ------------------------
        hoja.Cell(9, 1).SetValue("Concepto");
        hoja.Cell(9, 2).SetValue("Importe");
        hoja.Cell(9, 3).SetValue("Nota");
        for (var c = 1; c <= 3; c++) EstiloExcel.Encabezado(hoja.Cell(9, c));

        int fila = 10;
        // Each call writes one row and advances fila, so the call order fixes the addresses B10
        // through B17 that the formulas below refer to. Inserting, removing or reordering a call
        // shifts those rows and breaks the formulas and the bold ranges.
        void laf(string concepto, string? formula, decimal? valor, string? nota = null)
        {
            hoja.Cell(fila, 1).SetValue(concepto);
            if (formula != null) hoja.Cell(fila, 2).FormulaA1 = formula;
            else hoja.Cell(fila, 2).SetValue(valor ?? 0);
            hoja.Cell(fila, 2).Style.NumberFormat.Format = FormatoMoneda;
            if (nota != null) hoja.Cell(fila, 3).SetValue(nota);
            fila++;
        }

        // Cada renglón con "Cuenta" en "Sí" es exactamente lo que entra al
        // agregado, asi que la hoja de renglones y este resumen cuadran.
        laf("IVA trasladado cobrado", $"=SUMIFS({emitidos("IVA efectivo")},{emitidos("Cuenta")},\"Sí\")", null);
        laf("(−) IVA que te retuvieron tus clientes", $"=SUMIFS({emitidos("IVA retenido")},{emitidos("Cuenta")},\"Sí\")", null);
        laf("(−) IVA acreditable",
            $"=SUM({recibidos("Acreditable")})+SUM({recibidos("Diferido a M+1")})", null,
            "directo, por proporción e importación, antes de la retención");
        // This row is a fixed value, not a formula, so editing the detail sheets does not change
        // it.
        laf("(+) IVA retenido a proveedores que enteraste el mes anterior", null, r.DiferidoQueLlega,
            "se acredita una vez pagado");
        // RetencionesOtras is column F of Retenciones, the deferred credit, ending at the last row
        // of that table.
        laf("(−) IVA retenido a proveedores en el mes", "=SUM(" + retenciones.RetencionesOtras + ")", null,
            "se acredita el mes siguiente, una vez enterado");
        // B12 is the creditable amount, B13 the deferred amount that arrives, B14 the withholdings
        // of the month. For example, 1000 + 50 - 30 = 1020.
        laf("IVA acreditable total", "=B12+B13-B14", null);
        hoja.Range(15, 1, 15, 2).Style.Font.Bold = true;
        laf("(−) Saldo a favor aplicado", null, r.SaldoAFavorAplicado, "de meses anteriores");
        // B10 is the charged amount, B11 the amount withheld by clients, B15 the total creditable,
        // B16 the balance applied. For example, 2000 - 100 - 1020 - 0 = 880.
        laf("IVA propio", "=B10-B11-B15-B16", null);
        hoja.Range(17, 1, 17, 2).Style.Font.Bold = true;

        hoja.Cell(18, 1).SetValue("Sentido del IVA propio");
        // The direction is written as text from r.Resultado at export time, so it does not follow
        // later edits to B17.
        hoja.Cell(18, 2).SetValue(r.Resultado > 0 ? "A cargo" : r.Resultado < 0 ? "A favor" : "Sin saldo");
        hoja.Cell(18, 2).Style.Font.Bold = true;

        hoja.Column(1).Width = 46; hoja.Column(2).Width = 22; hoja.Column(3).Width = 34; hoja.Column(4).Width = 20;
    }

    /// <summary>
    /// For the remaining methods, a null origin is shown as "Propuesto del ejercicio anterior".
    /// </summary>
    private static string OrigenFactor(ResultadoDeterminacion r, OrigenFactorIva? origen) => r.Metodo switch
    {
        MetodoIva.TodoAcreditable => "No aplica (todo acreditable)",
        MetodoIva.ProporcionMensual => "Calculado del mes",
        _ => origen == OrigenFactorIva.Capturado ? "Capturado" : "Propuesto del ejercicio anterior",
    };

    /// <summary>Rango de una columna de una hoja de renglones, para las formulas.
    /// Los encabezados salen de ColumnasEmitidos/ColumnasRecibidos, LA MISMA
    /// colección que escribe la hoja: si el nombre no está, se lanza una
    /// excepción en vez de escribir una formula rota.</summary>
    private static Func<string, string> Rango(string hoja, IReadOnlyList<string> encabezados, int filas)
        => nombre =>
        {
            // IndexOf returns -1 when the header is missing, so col is 0 exactly in that case.
            // Otherwise col is the 1-based column number.
            int col = encabezados.ToList().IndexOf(nombre) + 1;
            if (col == 0) throw new InvalidOperationException($"No hay columna '{nombre}' en {hoja}.");
            // GetColumnLetterFromNumber resuelve también las columnas que pasan de Z.
            var letra = XLHelper.GetColumnLetterFromNumber(col);
            // Data occupies rows 2 through filas+1: with 5 rows this gives $X$2:$X$6. With no rows
            // it gives $X$2:$X$2, an empty cell, so the sum is zero instead of an inverted range
            // that would reach the header.
            return $"{hoja}!${letra}$2:${letra}${Math.Max(2, filas + 1)}";
        };

    private static decimal Efectivo(RenglonCalculado x, decimal valor)
        => x.Cuenta ? valor * x.Renglon.Signo * x.Renglon.Fraccion : 0m;

    private static string Revision(RenglonIva r)
        => r.Revisado ? "Revisado" : string.IsNullOrEmpty(r.MotivoExclusion) ? "Por omisión" : r.MotivoExclusion;

    private static string SiNo(bool b) => b ? "Sí" : "No";

    private static List<Columna<RenglonCalculado>> ColumnasComunes() => new()
    {
        new("UUID", x => x.Renglon.Uuid),
        new("Fecha de flujo", x => x.Renglon.FechaFlujo, FormatoFecha),
        new("Tipo", x => x.Renglon.Tipo),
        new("Forma de pago", x => x.Renglon.FormaPago ?? ""),
        new("RFC contraparte", x => x.Renglon.Contraparte ?? ""),
        new("Contraparte", x => x.Renglon.NombreContraparte ?? ""),
        new("Etiqueta", x => x.Renglon.Etiqueta ?? ""),
    };

    private static List<Columna<RenglonCalculado>> ColumnasEmitidos()
    {
        var c = ColumnasComunes();
        c.AddRange(new[]
        {
            new Columna<RenglonCalculado>("Base 16%", x => x.Renglon.Base16, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA 16%", x => x.Renglon.Iva16, FormatoMoneda),
            new Columna<RenglonCalculado>("Base 8%", x => x.Renglon.Base8, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA 8%", x => x.Renglon.Iva8, FormatoMoneda),
            new Columna<RenglonCalculado>("Base otras tasas", x => x.Renglon.BaseOtras, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA otras tasas", x => x.Renglon.IvaOtras, FormatoMoneda),
            new Columna<RenglonCalculado>("Base tasa 0%", x => x.Renglon.Base0, FormatoMoneda),
            new Columna<RenglonCalculado>("Base exenta", x => x.Renglon.BaseExenta, FormatoMoneda),
            new Columna<RenglonCalculado>("Base no objeto", x => x.Renglon.BaseNoObjeto, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA retenido sufrido", x => x.Renglon.IvaRetenido, FormatoMoneda),
            new Columna<RenglonCalculado>("Signo", x => x.Renglon.Signo),
            new Columna<RenglonCalculado>("Fracción", x => x.Renglon.Fraccion),
            new Columna<RenglonCalculado>("IVA efectivo", x => x.IvaEfectivo, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA retenido", x => Efectivo(x, x.Renglon.IvaRetenido), FormatoMoneda),
            new Columna<RenglonCalculado>("Cuenta", x => SiNo(x.Cuenta)),
            new Columna<RenglonCalculado>("Fuera del factor", x => SiNo(x.Renglon.FueraDelFactor)),
            new Columna<RenglonCalculado>("Revisión", x => Revision(x.Renglon)),
        });
        return c;
    }

    /// <summary>Con el método de todo acreditable, los destinos proporcionales
    /// se muestran como gravados: ahí no hay proporción que aplicar.</summary>
    private static DestinoIva DestinoAplicado(MetodoIva metodo, DestinoIva d)
        => metodo == MetodoIva.TodoAcreditable
           && d is DestinoIva.UsoComun
               ? DestinoIva.Gravado
               : d;

    private static List<Columna<RenglonCalculado>> ColumnasRecibidos(MetodoIva metodo)
    {
        var c = ColumnasComunes();
        c.AddRange(new[]
        {
            new Columna<RenglonCalculado>("Base 16%", x => x.Renglon.Base16, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA 16%", x => x.Renglon.Iva16, FormatoMoneda),
            new Columna<RenglonCalculado>("Base 8%", x => x.Renglon.Base8, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA 8%", x => x.Renglon.Iva8, FormatoMoneda),
            new Columna<RenglonCalculado>("Base otras tasas", x => x.Renglon.BaseOtras, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA otras tasas", x => x.Renglon.IvaOtras, FormatoMoneda),
            new Columna<RenglonCalculado>("Base tasa 0%", x => x.Renglon.Base0, FormatoMoneda),
            new Columna<RenglonCalculado>("Base exenta", x => x.Renglon.BaseExenta, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA retenido", x => x.Renglon.IvaRetenido, FormatoMoneda),
            new Columna<RenglonCalculado>("Signo", x => x.Renglon.Signo),
            new Columna<RenglonCalculado>("Fracción", x => x.Renglon.Fraccion),
            new Columna<RenglonCalculado>("IVA pagado", x => x.Renglon.IvaTrasladado, FormatoMoneda),
            new Columna<RenglonCalculado>("IVA efectivo", x => x.IvaEfectivo, FormatoMoneda),
            new Columna<RenglonCalculado>("Destino", x => TextosIva.Destino(DestinoAplicado(metodo, x.Renglon.Destino))),
            new Columna<RenglonCalculado>("%", x => x.PorcentajeAplicado, "0.00%"),
            new Columna<RenglonCalculado>("Acreditable", x => x.Acreditable, FormatoMoneda),
            new Columna<RenglonCalculado>("No acreditable", x => x.NoAcreditable, FormatoMoneda),
            new Columna<RenglonCalculado>("Diferido a M+1", x => x.Diferido, FormatoMoneda),
            new Columna<RenglonCalculado>("Retención efectuada", x => x.RetencionEfectuada, FormatoMoneda),
            new Columna<RenglonCalculado>("Cuenta", x => SiNo(x.Cuenta)),
            new Columna<RenglonCalculado>("Nota", x => x.Renglon.Nota ?? ""),
            new Columna<RenglonCalculado>("Revisión", x => Revision(x.Renglon)),
            new Columna<RenglonCalculado>("Origen", x => x.Renglon.Origen == OrigenRenglonIva.Importacion ? "Importación" : "CFDI"),
        });
        return c;
    }

    private static void EscribirPagos(IXLWorksheet hoja, IReadOnlyList<RenglonCalculado> pagos)
    {
        var columnas = new List<Columna<RenglonCalculado>>
        {
            new("Lado", x => x.Renglon.Lado == LadoIva.Emitido ? "Emitido" : "Recibido"),
            new("UUID del pago", x => x.Renglon.Uuid),
            new("UUID del documento relacionado", x => x.Renglon.UuidFactura ?? ""),
            new("Fecha de pago", x => x.Renglon.FechaFlujo, FormatoFecha),
            new("RFC contraparte", x => x.Renglon.Contraparte ?? ""),
            new("Etiqueta", x => x.Renglon.Etiqueta ?? ""),
            new("IVA del complemento", x => Opcional(x.Renglon.IvaComplemento), FormatoMoneda),
            new("IVA proporcional", x => Opcional(x.Renglon.IvaProporcional), FormatoMoneda),
            new("Diferencia", x => x.Renglon.IvaComplemento is { } c && x.Renglon.IvaProporcional is { } p
                ? (XLCellValue)(c - p) : Blank.Value, FormatoMoneda),
            new("Cuál se usó", x => x.Renglon.UsaProporcional ? "Proporcional" : "Complemento"),
            new("No proporcional", x => SiNo(x.Renglon.NoProporcional)),
            new("IVA efectivo", x => x.IvaEfectivo, FormatoMoneda),
        };
        EscribirTabla(hoja, 1, columnas, pagos);
    }

    /// <summary>XLCellValue no acepta null: un dato ausente tiene que escribirse
    /// como Blank.</summary>
    private static XLCellValue Opcional(decimal? v)
        => v.HasValue ? v.Value : Blank.Value;

    private static void EscribirNotas(
        IXLWorksheet hoja, IReadOnlyList<NotaPpdAnalizada> notas, IReadOnlyList<LlegadaTarde> tarde)
    {
        var columnas = new List<Columna<NotaPpdAnalizada>>
        {
            new("UUID de la nota", n => n.Nota.Uuid),
            new("UUID de la factura", n => n.UuidFactura),
            new("Fecha de la nota", n => n.Nota.FechaFlujo, FormatoFecha),
            new("Etiqueta", n => n.Nota.Etiqueta ?? ""),
            new("Total de la factura", n => n.TotalFactura, FormatoMoneda),
            new("REP", n => n.NumRep),
            // El estado de pago que se vio al decidir: sin él la decisión
            // no se puede verificar después con las notas ya cambiadas.
            new("Pagado antes de la nota", n => n.Analisis.PagadoAntes, FormatoMoneda),
            new("Pagado después de la nota", n => n.Analisis.PagadoDespues, FormatoMoneda),
            new("Saldo a la fecha", n => n.Analisis.Saldo, FormatoMoneda),
            new("Excedente", n => n.Analisis.Excedente, FormatoMoneda),
            new("Sugerencia", n => TextosIva.Tratamiento(n.Analisis.Sugerencia)),
            new("Decisión", n => TextosIva.Tratamiento(n.Aplicado)),
            new("Origen de la decisión", n => n.Sugerido ? "Sugerida" : "Revisada"),
            new("IVA que resta", n => n.IvaQueResta, FormatoMoneda),
        };
        var fin = EscribirTabla(hoja, 1, columnas, notas);

        // --- llegadas tarde: los CFDI de meses ya cerrados ----------
        var titulo = fin + 2;
        hoja.Cell(titulo, 1).SetValue("CFDI llegados tarde a meses cerrados");
        EstiloExcel.Titulo(hoja.Cell(titulo, 1));
        var tarColumnas = new List<Columna<LlegadaTarde>>
        {
            new("UUID", t => t.Uuid),
            new("Tipo", t => t.Tipo),
            new("Fecha de flujo", t => t.FechaFlujo, FormatoFecha),
            new("IVA", t => t.Iva, FormatoMoneda),
            new("Cancelado", t => SiNo(t.Cancelado)),
        };
        // This table does not start at row 1, so it does not freeze rows. Its column widths are
        // recomputed from its own rows and replace the widths set by the notes table.
        EscribirTabla(hoja, titulo + 1, tarColumnas, tarde);
    }

    /// <summary>Retenciones es la evidencia del diferido: el contador tiene que
    /// poder abrir el archivo y rehacer la suma sin volver a la pantalla. Devuelve
    /// los rangos de la retención efectuada y del acreditable diferido, que usa
    /// la hoja de la determinación.</summary>
    private static (string Retenciones, string RetencionesOtras) EscribirRetenciones(
        IXLWorksheet hoja, ResultadoDeterminacion r)
    {
        // Solo las que retuvieron: una fila en cero no justifica.
        var lista = r.Renglones
            .Where(x => x.RetencionEfectuada != 0m)
            .ToList();
        // The returned ranges point to columns E and F by letter, so these columns must stay in
        // fifth and sixth position.
        var columnas = new List<Columna<RenglonCalculado>>
        {
            new("UUID", x => x.Renglon.Uuid),
            new("Fecha de flujo", x => x.Renglon.FechaFlujo, FormatoFecha),
            new("RFC contraparte", x => x.Renglon.Contraparte ?? ""),
            new("IVA efectivo", x => x.IvaEfectivo, FormatoMoneda),
            new("Retención efectuada (a pagar en el mes)", x => x.RetencionEfectuada, FormatoMoneda),
            new("Acreditable diferido a M+1", x => x.Diferido, FormatoMoneda),
        };
        var fin = EscribirTabla(hoja, 1, columnas, lista);
        // Aunque no haya filas el rango llega al menos a la fila 2 y la suma
        // se queda en cero, no se rompe.
        var hasta = Math.Max(2, fin);
        // The label goes two rows below the data, outside the returned ranges, so its amount is
        // not added to the sums.
        fin = fin + 2;
        hoja.Cell(fin, 1).SetValue("Diferido que llega de M-1 (del mes anterior)");
        hoja.Cell(fin, 4).SetValue(r.DiferidoQueLlega);
        hoja.Cell(fin, 4).Style.NumberFormat.Format = FormatoMoneda;
        return ($"Retenciones!$E$2:$E${hasta}",
            $"Retenciones!$F$2:$F${hasta}");
    }
        

    private static void EscribirFactor(IXLWorksheet hoja, ResultadoDeterminacion r, OrigenFactorIva? origen)
    {
        hoja.Cell(1, 1).SetValue("Método");
        hoja.Cell(1, 2).SetValue(TextosIva.Metodo(r.Metodo));
        hoja.Cell(2, 1).SetValue("Numerador (actividades gravadas y tasa 0%)");
        hoja.Cell(2, 2).SetValue(r.FactorNumerador);
        hoja.Cell(3, 1).SetValue("Denominador (todas las actividades)");
        hoja.Cell(3, 2).SetValue(r.FactorDenominador);
        hoja.Range(2, 2, 3, 2).Style.NumberFormat.Format = FormatoMoneda;
        hoja.Cell(4, 1).SetValue("Factor");
        hoja.Cell(4, 2).SetValue(r.Factor);
        hoja.Cell(4, 2).Style.NumberFormat.Format = FormatoFactor;
        hoja.Cell(5, 1).SetValue("Origen");
        hoja.Cell(5, 2).SetValue(OrigenFactor(r, origen));
        hoja.Range(1, 2, 5, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        // --- CFDI emitidos fuera del factor -------------------------------
        hoja.Cell(7, 1).SetValue("CFDI excluidos del factor (art. 5-C)");
        EstiloExcel.Titulo(hoja.Cell(7, 1));
        var fuera = r.Renglones
            .Where(x => x.Renglon.Lado == LadoIva.Emitido && x.Renglon.FueraDelFactor).ToList();
        var columnasFuera = new List<Columna<RenglonCalculado>>
        {
            new("UUID", x => x.Renglon.Uuid),
            new("Fecha de flujo", x => x.Renglon.FechaFlujo, FormatoFecha),
            new("Base exenta", x => x.Renglon.BaseExenta, FormatoMoneda),
            new("Base no objeto", x => x.Renglon.BaseNoObjeto, FormatoMoneda),
            new("Base gravada y tasa 0%", x => x.Renglon.Base16 + x.Renglon.Base8 + x.Renglon.BaseOtras + x.Renglon.Base0, FormatoMoneda),
        };
        EscribirTabla(hoja, 8, columnasFuera, fuera);
        hoja.Column(1).Width = 44;
    }

    private static void EscribirAvisos(IXLWorksheet hoja, IReadOnlyList<AvisoIva> avisos)
    {
        var columnas = new List<Columna<AvisoIva>>
        {
            new("Tipo", a => TextosIva.TipoAviso(a.Tipo)),
            new("Texto", a => a.Texto),
            new("UUID", a => a.Uuid ?? ""),
        };
        EscribirTabla(hoja, 1, columnas, avisos);
        // Column 2 is fixed at the cap and wraps, replacing the width EscribirTabla computed from
        // its content.
        hoja.Column(2).Width = AnchoMaximo;
        hoja.Column(2).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Una hoja con escritura de celdas en vez de EscribirTabla porque los
    /// renglones del final no son datos del listado: son el cuadre de la
    /// DIOT contra la determinación, y llevan formulas que recalculan al
    /// cambiar cualquier celda, no números pegados al momento de exportar.
    /// </summary>
    private static void EscribirDiot(IXLWorksheet hoja, ResultadoDiot d)
    {
        // --- encabezados de la DIOT ---------------------------------------
        var cabeceras = new[]
        {
            "RFC", "Nombre", "Tipo de tercero", "Tipo de operación",
            "Valor pagado", "Devoluciones", "IVA acreditable", "IVA no acreditable",
            "No cumple requisitos", "IVA retenido", "Tasa 0 %", "Exentos", "Código CONTPAQi",
        };
        for (var col = 0; col < cabeceras.Length; col++)
        {
            var cell = hoja.Cell(1, col + 1);
            cell.Value = cabeceras[col];
            EstiloExcel.Encabezado(cell);
        }

        var fila = 2;
        foreach (var r in d.Renglones)
        {
            hoja.Cell(fila, 1).Value = r.Rfc;
            hoja.Cell(fila, 2).Value = r.Nombre ?? "";
            hoja.Cell(fila, 3).Value = TextosDiot.TipoTercero(r.Tercero.Tipo);
            hoja.Cell(fila, 4).Value = r.TipoOperacion + " " + CatalogoDiot.NombreOperacion(r.TipoOperacion);
            // The paid value adds all rubros of the row. With no rubros, it is 0.
            hoja.Cell(fila, 5).Value = r.Rubros.Values.Sum(m => m.Valor);
            hoja.Cell(fila, 6).Value = r.Rubros.Values.Sum(m => m.Devoluciones);
            hoja.Cell(fila, 7).Value = r.Acreditable;
            hoja.Cell(fila, 8).Value = r.NoAcreditable;
            hoja.Cell(fila, 9).Value = r.NoCumpleRequisitos;
            hoja.Cell(fila, 10).Value = r.IvaRetenido;
            hoja.Cell(fila, 11).Value = r.Tasa0;
            hoja.Cell(fila, 12).Value = r.Exentos;
            hoja.Cell(fila, 13).Value = r.CodigoContable ?? "";
            fila++;
        }

        // guarda el número de la última fila real de renglones ANTES de avanzar
        // fila al cuadre: las formulas SUM(... G2:G{datos}) dependen de
        // esto. Si se recalcula después del salto de línea, el sum apunta al
        // cuadre en vez de a los datos.
        var ultimaFilaDatos = fila - 1;

        fila++;
        var c = d.Cuadre;
        hoja.Cell(fila, 1).Value = "Cuadre con la determinación";
        hoja.Cell(fila, 7).Value = "DIOT";
        hoja.Cell(fila, 8).Value = "Fuera del archivo";
        hoja.Cell(fila, 9).Value = "Determinación";
        hoja.Cell(fila, 10).Value = "Diferencia";
        fila++;

        // La columna DIOT suma los renglones de arriba con formula; la
        // diferencia se recalcula con cualquier cambio.
        void Cuadre(string concepto, string formulaDiot, decimal fuera, decimal determinacion)
        {
            hoja.Cell(fila, 1).Value = concepto;
            hoja.Cell(fila, 7).FormulaA1 = formulaDiot;
            hoja.Cell(fila, 8).Value = fuera;
            hoja.Cell(fila, 9).Value = determinacion;
            // The difference is DIOT + outside the file - determination: 1000 + 50 - 1050 = 0
            // means they match.
            hoja.Cell(fila, 10).FormulaA1 = $"=G{fila}+H{fila}-I{fila}";
            fila++;
        }

        var totDiot = "=0";
        if (ultimaFilaDatos >= 2)
        {
            totDiot = $"=SUM(G2:G{ultimaFilaDatos})";
        }
        Cuadre("IVA acreditable (con el diferido que sale)", totDiot, c.AcreditableFuera, c.AcreditableDeterminacion);

        totDiot = "=0";
        if (ultimaFilaDatos >= 2)
        {
            totDiot = $"=SUM(H2:H{ultimaFilaDatos})";
        }
        Cuadre("IVA no acreditable", totDiot, c.NoAcreditableFuera, c.NoAcreditableDeterminacion);
        hoja.Cell(fila, 1).Value = "No cumple requisitos (informativo)";
        hoja.Cell(fila, 7).Value = c.NoCumpleRequisitos;
        fila++;
        hoja.Cell(fila, 1).Value = "Diferido que llega (no entra a la DIOT)";
        hoja.Cell(fila, 9).Value = c.DiferidoQueLlega;
        // This marks the last row of the reconciliation, the limit of the number format applied
        // below.
        var ultimaFila = fila;
        fila++;

        // --- fuera del archivo, para que el contador sepa qué falta -------
        if (d.Fuera.Count > 0)
        {
            fila++;
            hoja.Cell(fila, 1).Value = "Fuera del archivo";
            EstiloExcel.Titulo(hoja.Cell(fila, 1));
            fila++;
            string[] cabFuera = { "RFC", "Nombre", "Tipo de operación", "Motivo", "Base", "IVA acreditable", "IVA no acreditable", "No cumple requisitos" };
            int primeraDatos;
            for (var k = 0; k < cabFuera.Length; k++)
            {
                var cell = hoja.Cell(fila, k + 1);
                cell.Value = cabFuera[k];
                EstiloExcel.Encabezado(cell);
            }
            primeraDatos = fila;
            fila++;
            foreach (var r in d.Fuera)
            {
                hoja.Cell(fila, 1).Value = r.Rfc;
                hoja.Cell(fila, 2).Value = r.Nombre ?? "";
                hoja.Cell(fila, 3).Value = r.TipoOperacion;
                hoja.Cell(fila, 4).Value = r.Motivo;
                hoja.Cell(fila, 5).Value = r.Base;
                hoja.Cell(fila, 6).Value = r.Acreditable;
                hoja.Cell(fila, 7).Value = r.NoAcreditable;
                hoja.Cell(fila, 8).Value = r.NoCumpleRequisitos;
                fila++;
            }
            // primeraDatos is the header row of this section, so the format starts one row lower
            // and leaves the headers as text.
            hoja.Range(primeraDatos + 1, 5, fila - 1, 8).Style.NumberFormat.Format = "#,##0.00";
        }

        // The format covers the DIOT rows and the reconciliation rows, columns E through L. The
        // "outside the file" section has its own format above.
        hoja.Range(2, 5, ultimaFila, 12).Style.NumberFormat.Format = "#,##0.00";
        // Here the width is not capped, unlike in EscribirTabla.
        hoja.Columns().AdjustToContents();
    }

    /// <summary>
    /// The header goes in filaEncabezado and each item goes in the following row. The method
    /// returns the last row written, which equals filaEncabezado when there are no items.
    /// </summary>
    private static int EscribirTabla<T>(
        IXLWorksheet hoja, int filaEncabezado,
        IReadOnlyList<Columna<T>> columnas, IReadOnlyList<T> items)
    {
        for (var c = 0; c < columnas.Count; c++)
        {
            var cell = hoja.Cell(filaEncabezado, c + 1);
            cell.SetValue(columnas[c].Encabezado);
            EstiloExcel.Encabezado(cell);
        }

        var fila = filaEncabezado;
        foreach (var it in items)
        {
            fila++;
            for (var c = 0; c < columnas.Count; c++)
            {
                var celda = hoja.Cell(fila, c + 1);
                celda.Value = columnas[c].Valor(it);
                if (columnas[c].Formato is string f)
                {
                    celda.Style.NumberFormat.Format = f;
                }
            }
        }

        // El ancho se ajusta al texto y luego se topa: sin topar, las columnas
        // de UUID y nota dejan la hoja con un desplazamiento horizontal enorme.
        for (var c = 1; c <= columnas.Count; c++)
        {
            var columna = hoja.Column(c);
            // The width is adjusted only over the header and data rows of this table, so titles
            // written above it do not enlarge the column.
            columna.AdjustToContents(filaEncabezado, Math.Max(fila, filaEncabezado));
            if (columna.Width > AnchoMaximo) columna.Width = AnchoMaximo;
        }
        // Rows are frozen only when the table starts at row 1, meaning it is the first table on
        // the sheet.
        if (filaEncabezado == 1) hoja.SheetView.FreezeRows(1);
        return fila;
    }

    private sealed record Columna<T>(string Encabezado, Func<T, XLCellValue> Valor, string? Formato = null);
}
