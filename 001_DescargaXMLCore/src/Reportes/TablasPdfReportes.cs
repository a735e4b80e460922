using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes.EstadoCuenta;

namespace DescargaXML.Core.Reportes;

/// <summary>Traduce los reportes a datos para exportar a PDF.</summary>
public static class TablasPdfReportes
{
    /// <summary>Texto que se pone en el subtítulo cuando el filtro de empresas no encontró ninguna: mostrar la
    /// lista vacía sin más invitaría a pensar que el filtro se ignoró.</summary>
    public const string SinCoincidencia = "Empresas sin coincidencia";

    /// <summary>
    /// Invariant culture keeps the format independent of the machine's regional settings.
    /// </summary>
    private static string Fecha(DateTime f) => f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The cell keeps the raw decimal next to the text. The invariant N2 format uses a comma for
    /// thousands and a dot for decimals, so 1234.5 becomes "$1,234.50" and -5 becomes "$-5.00".
    /// </summary>
    private static Celda Dinero(decimal v) => new("$" + v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), v);

    /// <summary>
    /// The params array is returned as-is as the row, so each argument becomes one cell in order.
    /// </summary>
    private static IReadOnlyList<Celda> Fila(params Celda[] celdas) => celdas;

    /// <summary>Texto del subtítulo cuando el filtro de empresas no encontró ninguna.</summary>
    public static IReadOnlyList<string> RfcsParaSubtitulo(IReadOnlyList<string> rfcs, IReadOnlyCollection<int> empresaIds)
        => rfcs.Count == 0 && empresaIds.Count > 0 ? new[] { SinCoincidencia } : rfcs;

    /// <summary>Arma el rango y los filtros del reporte bajo su encabezado.</summary>
    public static string Subtitulo(IReadOnlyList<string> rfcsEmpresas, DateTime desde, DateTime hasta, string filtros = "")
        => Subtitulo(rfcsEmpresas, "del " + Fecha(desde) + " al " + Fecha(hasta), filtros);

    /// <summary>Igual, con el periodo ya armado (por ejemplo <c>2024-01 al 2024-12</c>).</summary>
    public static string Subtitulo(IReadOnlyList<string> rfcsEmpresas, string periodo, string filtros = "")
    {
        // The result reads "Todas las empresas · <periodo> · <filtros>", or the RFC list
        // comma-joined. An empty RFC list means no company filter, which is why RfcsParaSubtitulo
        // substitutes SinCoincidencia when a filter matched nothing.
        var s = (rfcsEmpresas.Count == 0 ? "Todas las empresas" : string.Join(", ", rfcsEmpresas)) + " · " + periodo;
        return filtros.Length == 0 ? s : s + " · " + filtros;
    }

    /// <summary>Describe en texto los filtros aplicados al reporte, para mostrarlos en el subtítulo.</summary>
    public static string DescribirFiltros(FiltroReporte f)
    {
        var partes = new List<string>();

        // Only the three listed modes add an entry. Any other mode leaves the list out of the
        // subtitle.
        void Lista(string nombre, SeleccionLista s, string ninguna, string menos)
        {
            switch (s.Modo)
            {
                case ModoSeleccion.Ninguna:
                    partes.Add(nombre + ": " + ninguna);
                    break;
                case ModoSeleccion.Incluir:
                    partes.Add(nombre + ": " + string.Join(", ", s.Valores));
                    break;
                case ModoSeleccion.Excluir:
                    partes.Add($"{nombre}: {menos} {string.Join(", ", s.Valores)}");
                    break;
            }
        }

        // The payment method is shown only when the filter has one.
        if (f.MetodoPago is { } metodo) partes.Add("Método " + metodo);
        Lista("Formas de pago", f.FormasPago, "ninguna", "todas menos");
        // When issued and received uses are the same selection, one entry is printed. Otherwise
        // each side gets its own entry.
        if (f.UsosCfdi.Iguales)
        {
            Lista("Usos del CFDI", f.UsosCfdi.Emitidas, "ninguno", "todos menos");
        }
        else
        {
            Lista("Usos del CFDI emitidas", f.UsosCfdi.Emitidas, "ninguno", "todos menos");
            Lista("Usos del CFDI recibidas", f.UsosCfdi.Recibidas, "ninguno", "todos menos");
        }
        Lista("Tipos", f.TiposComprobante, "ninguno", "todos menos");
        // A single included counterparty is named. Several are shown only as a count, and an
        // exclusion shows only how many are excluded.
        if (DescribirContrapartes(f.Contrapartes) is { } contrapartes) partes.Add(contrapartes);
        // The status value not listed here adds nothing, as does the Contabilizado value not
        // listed.
        if (f.Estatus == EstatusCfdiFiltro.Cancelados) partes.Add("Solo cancelados");
        if (f.Estatus == EstatusCfdiFiltro.Todos) partes.Add("Vigentes y cancelados");
        if (f.Contabilizado == ContabilizadoFiltro.Si) partes.Add("Solo contabilizados");
        if (f.Contabilizado == ContabilizadoFiltro.No) partes.Add("Solo no contabilizados");
        // With no filters, this returns an empty string, and Subtitulo then omits the last " · "
        // segment.
        return string.Join(" · ", partes);
    }

    /// <summary>Describe la selección de contrapartes; con más de una incluida sólo da el conteo.
    /// <c>null</c> si no hay filtro de contrapartes.</summary>
    public static string? DescribirContrapartes(SeleccionLista s) => s.Modo switch
    {
        ModoSeleccion.Ninguna => "Contrapartes: ninguna",
        ModoSeleccion.Incluir => s.Valores.Count > 1
            ? $"Contrapartes: {s.Valores.Count} seleccionadas"
            : "Contrapartes: " + string.Join(", ", s.Valores),
        ModoSeleccion.Excluir => $"Contrapartes: todas menos {s.Valores.Count}",
        _ => null,
    };

    /// <summary>Aviso de cuántos CFDI se dejaron fuera por venir en moneda extranjera sin tipo de cambio: el
    /// reporte no los está totalizando en silencio como si fueran pesos.</summary>
    private static string ConAviso(string subtitulo, int sinTipoCambio)
        => sinTipoCambio <= 0 ? subtitulo : $"{subtitulo} · {sinTipoCambio} CFDI en moneda extranjera sin tipo de cambio no se incluyeron";

    /// <summary>
    /// Builds three rows per company and month: Trasladado, Acreditable and a Diferencia row. The
    /// column set depends on the data and on the two flags, so every row must be built with the
    /// same conditions as the headers.
    /// </summary>
    public static TablaPdf Iva(IReadOnlyList<IvaPorMes> filas, string subtitulo,
        bool considerarNotas = true, bool incluirImportacion = false)
    {
        // The "otras tasas" column is decided once over all rows and both sides. If one month has
        // a nonzero amount, every row gets the column, which keeps the column counts equal.
        bool conOtras = filas.Any(f => f.Trasladado.IvaOtrasTasas != 0m || f.Acreditable.IvaOtrasTasas != 0m);
        // The order of these headers must match the order in which Una and Diferencia add cells.
        // An optional column added here must be added at the same position in both.
        var encabezados = new List<string> { "Empresa", "Periodo", "Concepto", "IVA 16%", "IVA 8%" };
        if (conOtras) encabezados.Add("IVA otras tasas");
        if (considerarNotas) encabezados.Add("Notas de crédito (resta)");
        encabezados.Add("IVA de pagos");
        if (incluirImportacion) encabezados.Add("IVA de importación");
        encabezados.AddRange(new[] { "IVA neto", "IEPS neto", "IVA retenido", "ISR retenido" });

        // Each input month expands to three output rows, which SelectMany flattens in input order.
        IEnumerable<IReadOnlyList<Celda>> Filas(IvaPorMes f)
        {
            IReadOnlyList<Celda> Una(string nombre, LadoIva l)
            {
                // The month is zero-padded to two digits, so the period text sorts correctly as a
                // string.
                var celdas = new List<Celda> { f.EmpresaRfc, $"{f.Anio}-{f.Mes:D2}", nombre, Dinero(l.Iva16), Dinero(l.Iva8) };
                if (conOtras) celdas.Add(Dinero(l.IvaOtrasTasas));
                if (considerarNotas) celdas.Add(Dinero(l.IvaNotasCredito));
                celdas.Add(Dinero(l.IvaPagos));
                // Only the Acreditable row carries the import amount. Trasladado gets an empty
                // cell to keep the columns aligned. The check compares the label text, so renaming
                // "Acreditable" in the call below would blank this cell.
                if (incluirImportacion)
                    celdas.Add(nombre == "Acreditable" ? Dinero(f.ImportacionAcreditable) : new Celda(""));
                celdas.AddRange(new[] { Dinero(l.IvaNeto), Dinero(l.IepsNeto), Dinero(l.IvaRetenido), Dinero(l.IsrRetenido) });
                return celdas;
            }

            // The empty cells must mirror the optional headers one for one, so the difference
            // lands under "IVA neto". For example, with only considerarNotas on, there are 3 text
            // cells, 2 blanks for 16% and 8%, 1 for notes and 1 for payments, and the difference
            // is the 8th cell.
            IReadOnlyList<Celda> Diferencia()
            {
                // Three label cells plus two blanks for the 16% and 8% columns, which are always
                // present.
                var d = new List<Celda> { f.EmpresaRfc, $"{f.Anio}-{f.Mes:D2}", "Diferencia", "", "" };
                if (conOtras) d.Add("");
                if (considerarNotas) d.Add("");
                d.Add("");
                if (incluirImportacion) d.Add("");
                // Con la importación el neto segregado incluye su resta, así que la columna "Diferencia"
                // usa ese neto y no la suma de los netos de arriba.
                var diferencia = incluirImportacion ? f.Diferencia : f.Trasladado.IvaNeto - f.Acreditable.IvaNeto;
                d.Add(Dinero(diferencia));
                // The three trailing blanks fill IEPS neto, IVA retenido and ISR retenido.
                d.AddRange(new Celda[] { "", "", "" });
                return d;
            }

            return new[] { Una("Trasladado", f.Trasladado), Una("Acreditable", f.Acreditable), Diferencia() };
        }

        // Only the first three columns (Empresa, Periodo, Concepto) are text, and the rest are
        // flagged numeric. The warning sums SinTipoCambio over all months, so it reports one
        // combined count.
        return new TablaPdf("IVA por periodo (flujo de efectivo)", ConAviso(subtitulo, filas.Sum(f => f.SinTipoCambio)),
            encabezados, encabezados.Select((_, i) => i >= 3).ToArray(), filas.SelectMany(Filas).ToList(), null, 8, false, null, null);
    }

    public static TablaPdf IvaBases(IReadOnlyList<IvaPorMes> filas, string subtitulo, bool considerarNotas = true)
    {
        // The same all-rows rule as the IVA table, applied to the bases.
        bool conOtras = filas.Any(f => f.Trasladado.BaseOtrasTasas != 0m || f.Acreditable.BaseOtrasTasas != 0m);
        var encabezados = new List<string> { "Empresa", "Periodo", "Concepto", "Base 16%", "Base 8%" };
        if (conOtras) encabezados.Add("Base otras tasas");
        // Tasa 0% and exenta are always shown, even when every amount is zero.
        encabezados.Add("Base tasa 0%");
        encabezados.Add("Base exenta");
        if (considerarNotas) encabezados.Add("Base de notas de crédito (resta)");
        encabezados.Add("Base neta");

        IEnumerable<IReadOnlyList<Celda>> Filas(IvaPorMes f)
        {
            IReadOnlyList<Celda> Una(string nombre, LadoIva l)
            {
                var celdas = new List<Celda> { f.EmpresaRfc, $"{f.Anio}-{f.Mes:D2}", nombre, Dinero(l.Base16), Dinero(l.Base8) };
                if (conOtras) celdas.Add(Dinero(l.BaseOtrasTasas));
                celdas.Add(Dinero(l.BaseTasa0));
                celdas.Add(Dinero(l.BaseExenta));
                if (considerarNotas) celdas.Add(Dinero(l.BaseNotasCredito));
                celdas.Add(Dinero(l.BaseNeta));
                return celdas;
            }
            // Unlike the IVA table, there is no difference row here. Each month yields two rows.
            return new[] { Una("Trasladado", f.Trasladado), Una("Acreditable", f.Acreditable) };
        }

        // The numeric flags follow the same rule as the IVA table: everything after Concepto is
        // numeric.
        return new TablaPdf("Bases de IVA", ConAviso(subtitulo, filas.Sum(f => f.SinTipoCambio)),
            encabezados, encabezados.Select((_, i) => i >= 3).ToArray(), filas.SelectMany(Filas).ToList(), null, 8, false, null, null);
    }

    /// <summary>
    /// The flags array must have one entry per header, 14 here. Only Empresa, Periodo and Tipo are
    /// text.
    /// </summary>
    public static TablaPdf IngresosEgresos(IReadOnlyList<IngresoEgresoPorMes> filas, string subtitulo) => new(
        "Ingresos vs egresos", ConAviso(subtitulo, filas.Sum(f => f.SinTipoCambio)),
        new[] { "Empresa", "Periodo", "Tipo", "Ingresos", "Notas de crédito emitidas", "Ingresos netos",
                "Egresos", "Notas de crédito recibidas", "Egresos netos", "Percepciones", "Deducciones", "Neto",
                "Pagos recibidos", "Pagos realizados" },
        new[] { false, false, false, true, true, true, true, true, true, true, true, true, true, true },
        filas.Select(f => Fila(f.EmpresaRfc, $"{f.Anio}-{f.Mes:D2}", f.TipoComprobante,
            Dinero(f.TotalIngresos), Dinero(f.NotasCreditoEmitidas), Dinero(f.IngresosNetos),
            Dinero(f.TotalEgresos), Dinero(f.NotasCreditoRecibidas), Dinero(f.EgresosNetos),
            Dinero(f.NominaPercepciones), Dinero(f.NominaDeducciones), Dinero(f.NominaNeto),
            Dinero(f.PagosRecibidos), Dinero(f.PagosRealizados))).ToList());

    /// <summary>
    /// This table carries no foreign-currency warning, because it shows counts, not amounts.
    /// </summary>
    public static TablaPdf Conciliacion(IReadOnlyList<ConciliacionPorEmpresa> filas, string subtitulo) => new(
        "Conciliación con el ADD",
        subtitulo,
        new[] { "Empresa", "Detectado", "Descargado", "Cargado en el ADD", "Error al descargar", "Error al subir al ADD" },
        new[] { false, true, true, true, true, true },
        filas.Select(f => Fila(f.EmpresaRfc,
            ConteoEstado(f, EstadoCfdi.Conocido), ConteoEstado(f, EstadoCfdi.Descargado),
            ConteoEstado(f, EstadoCfdi.CargadoDalriren), ConteoEstado(f, EstadoCfdi.ErrorDescarga),
            ConteoEstado(f, EstadoCfdi.ErrorCargaDalriren))).ToList());

    /// <summary>
    /// Labels match the Conciliacion headers. A state not listed falls back to its enum name
    /// instead of failing.
    /// </summary>
    public static string EtiquetaEstado(EstadoCfdi e) => e switch
    {
        EstadoCfdi.Conocido => "Detectado",
        EstadoCfdi.Descargado => "Descargado",
        EstadoCfdi.CargadoDalriren => "Cargado en el ADD",
        EstadoCfdi.ErrorDescarga => "Error al descargar",
        EstadoCfdi.ErrorCargaDalriren => "Error al subir al ADD",
        _ => e.ToString(),
    };

    /// <summary>Un conteo exacto: la columna lo marca numérico y el PDF lo emite como número.</summary>
    private static Celda Conteo(int n) => new(n.ToString(System.Globalization.CultureInfo.InvariantCulture), n);

    /// <summary>Renglones de aviso por las empresas que el cierre omitió, con su motivo. Así el PDF dice
    /// cuáles se quedaron fuera y por qué, en vez de sólo deducirse por diferencia; <c>null</c> si todas se
    /// incluyeron.</summary>
    public static IReadOnlyList<string>? NotasOmitidasContabilizacion(ResultadoContabilizacion r)
        => r.Omitidas.Count == 0 ? null
        : r.Omitidas.Select(o => $"No incluida ({o.Rfc}): {o.Motivo}.").ToList();

    /// <summary>El resumen del cierre por empresa y moneda: CFDI contabilizados, pendientes y sus
    /// totales.</summary>
    public static TablaPdf Contabilizacion(ResultadoContabilizacion r, string subtitulo) => new(
        "Contabilización de CFDI — resumen",
        subtitulo,
        new[] { "Empresa", "Moneda", "CFDI", "Contabilizados", "No contabilizados", "Total contabilizado", "Total no contabilizado" },
        new[] { false, false, true, true, true, true, true },
        r.Resumen.Select(x => Fila(x.EmpresaRfc, x.Moneda, Conteo(x.Cfdis), Conteo(x.Contabilizados),
            Conteo(x.NoContabilizados), new Celda(x.TotalContabilizado.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), x.TotalContabilizado),
            new Celda(x.TotalNoContabilizado.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), x.TotalNoContabilizado))).ToList(),
        Notas: NotasOmitidasContabilizacion(r));

    /// <summary>El detalle del cierre: un renglón por CFDI con su estatus y cómo quedó contabilizado.</summary>
    public static TablaPdf ContabilizacionDetalle(ResultadoContabilizacion r, string subtitulo) => new(
        "Contabilización de CFDI — detalle",
        subtitulo,
        new[] { "Empresa", "Fecha", "UUID", "Tipo", "RFC contraparte", "Estatus", "Moneda", "T.C.",
                "Subtotal", "IVA trasl.", "IEPS", "IVA ret.", "ISR ret.", "Total",
                "Contabilización", "Tipo póliza", "Folio", "Periodo" },
        new[] { false, false, false, false, false, false, false, true, true, true, true, true, true, true, false, false, true, false },
        r.Filas.Select(f => Fila(f.EmpresaRfc, Fecha(f.Fecha), f.Uuid, f.Tipo, f.RfcContraparte, f.Estatus, f.Moneda,
            f.TipoCambio?.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ICelda(f.Subtotal), ICelda(f.IvaTrasladado), ICelda(f.Ieps), ICelda(f.IvaRetenido), ICelda(f.IsrRetenido), ICelda(f.Total),
            f.Contabilizacion, f.TipoPoliza ?? "", f.FolioPoliza?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", f.Periodo ?? "")).ToList(),
        Notas: NotasOmitidasContabilizacion(r));

    /// <summary>
    /// The same text as Dinero but without the "$". The account-statement tables use this one.
    /// </summary>
    private static Celda Importe(decimal v)
        => new(v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), v);

    /// <summary>Resumen de antigüedad de saldos: un renglón por contraparte y moneda, más un total por
    /// moneda (no se suman importes de monedas distintas).</summary>
    public static TablaPdf EstadoCuentaResumen(ResultadoEstadoCuenta r, string titulo, string subtitulo)
    {
        IReadOnlyList<Celda> FilaRenglon(RenglonResumenEstadoCuenta x) => Fila(
            x.RfcContraparte, x.NombreContraparte, x.Moneda, Conteo(x.Facturas),
            Importe(x.Total), Importe(x.Pagado), Importe(x.Notas), Importe(x.Saldo),
            Importe(x.De0a30), Importe(x.De31a60), Importe(x.De61a90), Importe(x.Mas90));

        // The total row puts "Total" plus the currency in the RFC column and leaves the name
        // empty. Each amount is summed only within one currency.
        IReadOnlyList<Celda> FilaTotal(string moneda, IReadOnlyList<RenglonResumenEstadoCuenta> renglones) => Fila(
            $"Total {moneda}", "", moneda,
            Conteo(renglones.Sum(x => x.Facturas)),
            Importe(renglones.Sum(x => x.Total)), Importe(renglones.Sum(x => x.Pagado)),
            Importe(renglones.Sum(x => x.Notas)), Importe(renglones.Sum(x => x.Saldo)),
            Importe(renglones.Sum(x => x.De0a30)), Importe(renglones.Sum(x => x.De31a60)),
            Importe(renglones.Sum(x => x.De61a90)), Importe(renglones.Sum(x => x.Mas90)));

        // Detail rows come first, and the per-currency totals are appended after all of them. With
        // an empty summary, the table has no rows and no totals.
        var filas = r.Resumen.Select(FilaRenglon).ToList();
        // Totals are ordered by currency code, ignoring case.
        foreach (var porMoneda in r.Resumen.GroupBy(x => x.Moneda).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            filas.Add(FilaTotal(porMoneda.Key, porMoneda.ToList()));

        return new TablaPdf(titulo, subtitulo,
            ["RFC", "Nombre", "Moneda", "Facturas", "Total", "Pagado", "Notas de crédito", "Saldo", "0-30", "31-60", "61-90", "+90"],
            [false, false, false, true, true, true, true, true, true, true, true, true],
            filas);
    }

    /// <summary>Detalle por factura de una contraparte, con sus movimientos: un renglón por movimiento, o uno
    /// solo si la factura no tiene ninguno.</summary>
    public static TablaPdf EstadoCuentaDetalle(ResultadoEstadoCuenta r, string rfc, string subtitulo)
    {
        // Both RFCs are trimmed and compared ignoring case. Ties on date are broken by UUID, so
        // the order is repeatable.
        var facturas = r.Facturas
            .Where(f => string.Equals(f.RfcContraparte.Trim(), rfc.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Fecha).ThenBy(f => f.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var filas = new List<IReadOnlyList<Celda>>();
        // An invoice with no movements still yields one row, with the movement columns blank.
        foreach (var f in facturas)
        {
            // Cada renglón de movimiento repite la cabecera de la factura, que es lo que hace a cada renglón
            // legible por sí solo.
            if (f.Movimientos.Count == 0)
                filas.Add(FilaEstadoCuentaDetalle(f, null));
            else
                foreach (var m in f.Movimientos)
                    filas.Add(FilaEstadoCuentaDetalle(f, m));
        }

        // There are 12 headers and 12 flags. Total, Saldo, Días and Importe are numeric.
        return new TablaPdf(
            "Antigüedad de saldos — " + rfc, subtitulo,
            ["Fecha", "Serie-Folio", "UUID", "Moneda", "Total", "Saldo", "Estado", "Días",
             "Movimiento", "Documento", "Importe", "Observación"],
            [false, false, false, false, true, true, false, true, false, false, true, false],
            filas);
    }

    /// <summary>Las facturas de una sección del estado de cuenta y, si se piden, bajo cada una sus movimientos
    /// (pago, nota de crédito o nota de cargo) marcados con "»". Los totales por moneda van al final de la
    /// sección.</summary>
    public static TablaPdf EstadoCuentaFacturas(
        SeccionEstadoCuenta s, string titulo, string subtitulo, bool conMovimientos = false)
    {
        // Column order must match the cells of the invoice, movement and total rows below, and the
        // 12 widths passed at the end.
        string[] columnas =
        {
            "Folio fiscal", "Fecha emisión", "Serie", "Folio", "RFC", "Razón social",
            "Método de pago", "Forma de pago", "Moneda", "Tipo de cambio", "Total", "Saldo",
        };

        var filas = new List<IReadOnlyList<Celda>>();
        foreach (var f in s.Facturas)
        {
            filas.Add(new Celda[]
            {
                f.Uuid,
                f.Fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                f.Serie ?? "",
                f.Folio ?? "",
                f.RfcContraparte,
                f.NombreContraparte,
                f.MetodoPago ?? "",
                CatalogoSat.DescribirFormaPago(f.FormaPago),
                f.Moneda,
                f.TipoCambio?.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Dinero(f.Total),
                Dinero(f.Saldo),
            });

            // Without movements, the table holds only invoice rows and the closing totals.
            if (!conMovimientos) continue;
            foreach (var m in f.Movimientos)
            {
                // Sin serie-folio, el renglón se identifica por el tipo del movimiento.
                string identificador = string.IsNullOrWhiteSpace(m.SerieFolio) ? m.Tipo : m.SerieFolio;
                // For example, Tipo "Pago", parcialidad 2 and not applied with observation "x"
                // gives "Pago parc. 2 (no aplicado: x)". A null observation yields "(no aplicado:
                // )".
                string concepto = m.Tipo + (m.Parcialidad is { } p ? $" parc. {p}" : "")
                                  + (m.Aplicado ? "" : " (no aplicado: " + m.Observacion + ")");
                // The concept goes in the Razón social column. A movement without its own currency
                // shows the invoice's currency.
                filas.Add(new Celda[]
                {
                    "» " + identificador,
                    m.Fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    "",
                    "",
                    "",
                    concepto,
                    "",
                    CatalogoSat.DescribirFormaPago(m.FormaPago),
                    m.Moneda ?? f.Moneda,
                    "",
                    Dinero(m.Importe),
                    m.SaldoInsoluto is { } saldo ? Dinero(saldo) : new Celda(""),
                });
            }
        }

        // Totals come already computed in the section and are not re-summed from these rows. The
        // label carries the invoice count, as in "Total MXN (3)".
        foreach (var t in s.Totales)
        {
            filas.Add(new Celda[]
            {
                $"Total {t.Moneda} ({t.Facturas})", "", "", "", "", "", "", "", t.Moneda, "",
                Dinero(t.Total), Dinero(t.Saldo),
            });
        }

        // Columns from "Tipo de cambio" onward (index 9) are numeric. The widths array must keep
        // one entry per column.
        return new TablaPdf(titulo, subtitulo, columnas,
            columnas.Select((_, i) => i >= 9).ToArray(), filas,
            new double[] { 3.4, 2.0, 1.3, 1.8, 2.7, 3.2, 1.5, 3.2, 1.3, 1.8, 2.7, 2.7 });
    }

    /// <summary>Los movimientos de pago, nota de crédito o nota de cargo de las facturas emitidas y recibidas,
    /// un renglón por movimiento junto con la factura a la que se aplica.</summary>
    public static TablaPdf EstadoCuentaMovimientos(ResultadoEstadoCuentaFacturas r, string subtitulo)
    {
        var filas = new List<IReadOnlyList<Celda>>();
        // Issued invoices are listed before received ones, and each row is tagged with its side.
        foreach (var (lado, s) in new[] { ("Emitida", r.Emitidas), ("Recibida", r.Recibidas) })
        {
            // An invoice without movements adds no row to this table.
            foreach (var f in s.Facturas)
                foreach (var m in f.Movimientos)
                    filas.Add(new Celda[]
                    {
                        lado,
                        f.Uuid,
                        f.SerieFolio,
                        m.Fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        m.Tipo,
                        m.SerieFolio,
                        m.UuidDocumento,
                        m.Parcialidad?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        CatalogoSat.DescribirFormaPago(m.FormaPago),
                        m.Moneda ?? f.Moneda,
                        Dinero(m.Importe),
                        m.SaldoAnterior is { } sa ? Dinero(sa) : new Celda(""),
                        m.SaldoInsoluto is { } si ? Dinero(si) : new Celda(""),
                        m.Aplicado ? "Sí" : "No",
                        m.Observacion ?? "",
                    });
        }

        // Parcialidad, Importe, Saldo anterior and Saldo insoluto are the numeric columns. There
        // are 15 flags for 15 headers.
        return new TablaPdf("Movimientos", subtitulo,
            new[]
            {
                // El UUID del CFDI es el del movimiento; el folio fiscal al que se aplica, el de la factura.
                "Lado", "Folio fiscal factura", "Serie-folio factura", "Fecha", "Tipo", "Serie-folio", "Folio fiscal",
                "Parcialidad", "Forma de pago", "Moneda", "Importe", "Saldo anterior", "Saldo insoluto", "Aplicado", "Observación",
            },
            new[] { false, false, false, false, false, false, false, true, false, false, true, true, true, false, false },
            filas);
    }

    /// <summary>La leyenda de un pago que también aplica a facturas del periodo. Vacía cuando no aplica a
    /// ninguna.</summary>
    public static string NotaPagoMixto(int facturasDelPeriodo) => facturasDelPeriodo switch
    {
        0 => "",
        1 => "también aplica a 1 factura del periodo",
        var n => $"también aplica a {n} facturas del periodo",
    };

    /// <summary>Los pagos de otro periodo: un renglón por pago y, bajo él, uno por cada factura a la que se
    /// aplica, marcado con "»". Los totales por moneda van al final.</summary>
    public static TablaPdf EstadoCuentaPagosOtrosPeriodos(SeccionPagosOtrosPeriodos s, string titulo, string subtitulo)
    {
        static string F(DateTime f) => f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        string[] columnas =
        {
            "Folio fiscal", "Fecha", "Serie-folio", "RFC", "Razón social", "Forma de pago",
            "Parcialidad", "Moneda", "Importe", "Saldo insoluto",
        };

        var filas = new List<IReadOnlyList<Celda>>();
        foreach (var p in s.Pagos)
        {
            // La leyenda del pago va junto a la razón social en el renglón del pago.
            string nota = NotaPagoMixto(p.FacturasDelPeriodo);
            // Parcialidad and saldo insoluto stay blank on the payment row, because they belong to
            // each applied invoice below it. A payment with no single currency shows "Varias".
            filas.Add(new Celda[]
            {
                p.Uuid,
                F(p.FechaPago),
                p.SerieFolio,
                p.RfcContraparte,
                nota.Length == 0 ? p.NombreContraparte : p.NombreContraparte + " (" + nota + ")",
                CatalogoSat.DescribirFormaPago(p.FormaPago),
                "",
                p.Moneda ?? "Varias",
                p.Importe is { } imp ? Dinero(imp) : new Celda(""),
                "",
            });

            // Child rows are marked with "»". The Marca text goes in the Razón social column.
            foreach (var d in p.Facturas)
                filas.Add(new Celda[]
                {
                    "» " + d.Uuid,
                    d.FechaEmision is { } fe ? F(fe) : "",
                    d.SerieFolio ?? "",
                    "",
                    d.Marca ?? "",
                    "",
                    d.Parcialidad?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    d.Moneda,
                    d.Importe is { } importe ? Dinero(importe) : new Celda(""),
                    d.SaldoInsoluto is { } saldo ? Dinero(saldo) : new Celda(""),
                });
        }

        // Totals come from the section, labeled with the number of payments per currency.
        foreach (var t in s.Totales)
            filas.Add(new Celda[]
            {
                $"Total {t.Moneda} ({t.Pagos})", "", "", "", "", "", "", t.Moneda, Dinero(t.Importe), "",
            });

        // With no payments, the table still prints one row of 10 cells instead of coming out
        // empty. The row is added after any totals.
        if (s.Pagos.Count == 0)
            filas.Add(new Celda[] { "Sin pagos", "", "", "", "", "", "", "", "", "" });

        // Importe y saldo insoluto son las columnas numéricas.
        return new TablaPdf(titulo, subtitulo, columnas,
            columnas.Select((_, i) => i >= 8).ToArray(), filas,
            new double[] { 3.4, 1.8, 1.8, 2.7, 4.0, 3.2, 1.4, 1.3, 2.7, 2.7 });
    }

    /// <summary>Los pagos de otro periodo de las facturas emitidas y recibidas, aplanados a una fila por
    /// factura aplicada, para la hoja de Excel: cada renglón lleva los datos completos del pago.</summary>
    public static TablaPdf EstadoCuentaPagosOtrosPeriodosHoja(ResultadoEstadoCuentaFacturas r, string subtitulo)
    {
        static string F(DateTime f) => f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        var filas = new List<IReadOnlyList<Celda>>();
        foreach (var (lado, s) in new[] { ("Emitida", r.Emitidas), ("Recibida", r.Recibidas) })
        {
            // A payment with no applied invoices produces no row in this sheet. Each row repeats
            // all of the payment's data.
            foreach (var p in s.PagosOtrosPeriodos.Pagos)
                foreach (var d in p.Facturas)
                    filas.Add(new Celda[]
                    {
                        lado,
                        F(p.FechaPago),
                        p.SerieFolio,
                        p.Uuid,
                        p.RfcContraparte,
                        p.NombreContraparte,
                        CatalogoSat.DescribirFormaPago(p.FormaPago),
                        d.Uuid,
                        d.SerieFolio ?? "",
                        d.FechaEmision is { } fe ? F(fe) : "",
                        d.Marca ?? "",
                        d.Parcialidad?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        d.Moneda,
                        d.Importe is { } importe ? Dinero(importe) : new Celda(""),
                        d.SaldoAnterior is { } sa ? Dinero(sa) : new Celda(""),
                        d.SaldoInsoluto is { } si ? Dinero(si) : new Celda(""),
                        NotaPagoMixto(p.FacturasDelPeriodo),
                    });
        }

        // There are 17 headers and 17 flags. Moneda is text, while Parcialidad, Importe, Saldo
        // anterior and Saldo insoluto are numeric.
        return new TablaPdf("Pagos otros periodos", subtitulo,
            new[]
            {
                "Lado", "Fecha de pago", "Serie-folio pago", "Folio fiscal pago", "RFC", "Razón social",
                "Forma de pago", "Folio fiscal factura", "Serie-folio factura", "Fecha emisión", "Marca",
                "Parcialidad", "Moneda", "Importe", "Saldo anterior", "Saldo insoluto", "Nota",
            },
            new[] { false, false, false, false, false, false, false, false, false, false, false, true, false, true, true, true, false },
            filas);
    }

    /// <summary>
    /// A state with no entry in the dictionary counts as 0, so every company shows all five
    /// columns.
    /// </summary>
    private static Celda ConteoEstado(ConciliacionPorEmpresa f, EstadoCfdi e)
        => new(f.ConteoPorEstado.GetValueOrDefault(e).ToString(System.Globalization.CultureInfo.InvariantCulture), f.ConteoPorEstado.GetValueOrDefault(e));

    /// <summary>Los importes opcionales vacíos cuando el CFDI no los trae: mostrar un 0.00 sería inventar
    /// cifras que el comprobante no tiene.</summary>
    private static Celda ICelda(decimal? v)
        => v is { } m ? new Celda(m.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), m) : "";

    /// <summary>
    /// With no movement, the last four cells are blank. Días goes in as a numeric cell.
    /// </summary>
    private static IReadOnlyList<Celda> FilaEstadoCuentaDetalle(FacturaEstadoCuenta f, MovimientoEstadoCuenta? m) => new Celda[]
    {
        Fecha(f.Fecha),
        f.SerieFolio,
        f.Uuid,
        f.Moneda,
        Importe(f.Total),
        Importe(f.Saldo),
        f.Estado,
        new Celda(f.Dias.ToString(System.Globalization.CultureInfo.InvariantCulture), f.Dias),
        m?.Tipo ?? "",
        m?.SerieFolio ?? "",
        m is { } ? Importe(m.Importe) : new Celda(""),
        m?.Observacion ?? "",
    };
}
