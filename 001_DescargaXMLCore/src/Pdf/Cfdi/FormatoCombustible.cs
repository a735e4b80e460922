/*
 * Renders the fuel-consumption section of an account-statement complement into a MigraDoc section,
 * then closes the receipt with combined totals. When consumption lines exist, Construir builds a
 * detail table grouped by station RFC, with a subtotal per station, and a summary table grouped by
 * fuel name. It then merges the CFDI's transferred taxes with each consumption's transferred taxes
 * under one key per tax and rate. Retentions are added, and the lines plus a grand total of CFDI
 * total plus complement total go to BloquesCfdi.Cierre. FormatoIngreso calls it only after
 * emitting its own totals block.
 */
namespace DescargaXML.Core.Pdf.Cfdi;

using System.Globalization;
using DescargaXML.Core.Cfdi;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

/// <summary>
/// Sección de consumos de combustible del complemento de estado de cuenta.
/// Cada línea es un despacho con su estación (RFC) y su producto; los subtotales
/// suman los importes de cada estación.
/// </summary>
internal static class FormatoCombustible
{
    /// <summary>
    /// One width per detail column; the count must match the header array and Derecha, and
    /// Anchos.Length - 1 sets how far the station title row merges.
    /// </summary>
    private static readonly double[] Anchos =
        { 2.5, 2.3, 1.65, 2.45, 1.4, 1.2, 1.7, 1.5, 1.7, 1.1 };

    /// <summary>
    /// Text columns are left-aligned; the six numeric columns, from unit price through rate, are
    /// right-aligned.
    /// </summary>
    private static readonly bool[] Derecha =
        { false, false, false, false, true, true, true, true, true, true };

    /// <summary>
    /// Five summary columns, where only the fuel name is left-aligned.
    /// </summary>
    private static readonly double[] AnchosResumen = { 6, 2.5, 3, 2.5, 3 };
    private static readonly bool[] DerechaResumen = { false, true, true, true, true };

    public static void Construir(
        Section s,
        CfdiCompleto c,
        EstadoCuentaCombustible e)
    {
        EstiloCfdi.Espacio(s, 8);
        EstiloCfdi.TituloSeccion(s, "Consumos de combustible");

        var encabezado = s.AddParagraph($"{e.NumeroConsumos} consumos" +
            (e.NumeroDeCuenta is null ? "" : " · cuenta " + e.NumeroDeCuenta));
        encabezado.Format.Font.Size = 7.5;
        encabezado.Format.Font.Color = EstiloCfdi.Gris;

        // The warning matters because the summary's total row shows e.Subtotal, e.Iva and e.Total
        // rather than sums of the lines.
        if (!e.Cuadra)
        {
            var aviso = s.AddParagraph(
                "El detalle no cuadra con los totales del complemento; se usaron " +
                "los totales declarados.");
            aviso.Format.Font.Size = 7.5;
            aviso.Format.Font.Color = EstiloCfdi.Acento;
        }

        // With no consumption lines both tables are skipped, and the totals block below falls back
        // to the complement's aggregated taxes.
        if (e.Consumos.Count > 0)
        {
            var tabla = EstiloCfdi.NuevaTabla(
                s,
                Anchos,
                ["Tarjeta", "Fecha", "Transacción", "Producto", "P. unitario",
                 "Litros", "Importe", "IVA", "Total", "Tasa"],
                Derecha);
            tabla.Format.Font.Size = 7;

            // Se agrupa por estación para que el RFC aparezca una sola vez.
            foreach (var grupo in e.Consumos
                .GroupBy(x => x.RfcEstacion)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var titulo = tabla.AddRow();
                titulo.Shading.Color = EstiloCfdi.FondoSuave;
                // A MergeRight of 9 spans the title cell across all ten columns.
                titulo.Cells[0].MergeRight = Anchos.Length - 1;
                titulo.Cells[0].AddParagraph("Estación RFC " + grupo.Key)
                    .Format.Font.Bold = true;

                // Lines without a date sort first within a station, because the default comparer
                // orders null before any value.
                foreach (var fila in grupo.OrderBy(x => x.Fecha))
                {
                    var r = EstiloCfdi.FilaDatos(tabla, Derecha);
                    r.Cells[0].AddParagraph(fila.Identificador ?? "");
                    r.Cells[1].AddParagraph(fila.Fecha is { } fecha ? EstiloCfdi.FechaHora(fecha) : "");
                    r.Cells[2].AddParagraph(fila.FolioOperacion ?? "");
                    // A null part concatenates as empty, and Trim removes the leftover space.
                    r.Cells[3].AddParagraph(
                        (fila.TipoCombustible + " " + fila.NombreCombustible).Trim());
                    r.Cells[4].AddParagraph(fila.ValorUnitario
                        .ToString("N2", CultureInfo.InvariantCulture));
                    r.Cells[5].AddParagraph(fila.Cantidad
                        .ToString("N3", CultureInfo.InvariantCulture));
                    r.Cells[6].AddParagraph(EstiloCfdi.Dinero(fila.Importe));
                    r.Cells[7].AddParagraph(EstiloCfdi.Dinero(fila.Iva));
                    r.Cells[8].AddParagraph(EstiloCfdi.Dinero(fila.Total));

                    // Only the first transferred tax with code "002" supplies the rate; with none,
                    // a null rate is passed to Tasa.
                    decimal? tasa = fila.Traslados
                        .FirstOrDefault(x => x.Impuesto == "002")?.TasaOCuota;
                    r.Cells[9].AddParagraph(EstiloCfdi.Tasa(tasa, "Tasa"));
                }

                // Subtotal por estación.
                var st = EstiloCfdi.FilaDatos(tabla, Derecha);
                // Spanning columns 0–5 puts the label over the descriptive columns, so the sums
                // land under Importe, IVA and Total and the rate column stays empty.
                st.Cells[0].MergeRight = 5;
                st.Cells[0].AddParagraph("Subtotal estación").Format.Font.Bold = true;
                // Station subtotals sum the lines themselves, so they can disagree with the
                // declared totals in the summary when Cuadra is false.
                st.Cells[6].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Importe)));
                st.Cells[7].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Iva)));
                st.Cells[8].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Total)))
                    .Format.Font.Bold = true;
            }

            // Resumen por producto.
            EstiloCfdi.Espacio(s, 6);
            var resumen = EstiloCfdi.NuevaTabla(
                s,
                AnchosResumen,
                ["Combustible", "Litros", "Importe", "IVA", "Total"],
                DerechaResumen);

            // Lines with a null fuel name group under "Sin nombre"; ordinal ordering is
            // culture-independent, so uppercase sorts before lowercase.
            foreach (var grupo in e.Consumos
                .GroupBy(x => x.NombreCombustible ?? "Sin nombre")
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var r = EstiloCfdi.FilaDatos(resumen, DerechaResumen);
                r.Cells[0].AddParagraph(grupo.Key);
                r.Cells[1].AddParagraph(grupo.Sum(x => x.Cantidad)
                    .ToString("N3", CultureInfo.InvariantCulture));
                r.Cells[2].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Importe)));
                r.Cells[3].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Iva)));
                r.Cells[4].AddParagraph(EstiloCfdi.Dinero(grupo.Sum(x => x.Total)));
            }

            // Liters are summed from the lines, but the money columns use the complement's
            // declared values, so this row can differ from the sum of the rows above.
            var total = EstiloCfdi.FilaDatos(resumen, DerechaResumen);
            total.Cells[0].AddParagraph("Total consumos").Format.Font.Bold = true;
            total.Cells[1].AddParagraph(e.Consumos.Sum(x => x.Cantidad)
                .ToString("N3", CultureInfo.InvariantCulture));
            total.Cells[2].AddParagraph(EstiloCfdi.Dinero(e.Subtotal));
            total.Cells[3].AddParagraph(EstiloCfdi.Dinero(e.Iva));
            total.Cells[4].AddParagraph(EstiloCfdi.Dinero(e.Total)).Format.Font.Bold = true;
        }

        // ---- Totales -------------------------------------------------------
        //
        // El total general del recibo es el CFDI más lo consumido.
        var totalRecibo = c.Total + e.Total;

        // The combined subtotal adds the CFDI and complement subtotals, for example 100.00 +
        // 1,500.00 = 1,600.00.
        var lineas = new List<(string Etiqueta, string Monto)>
        {
            ("Subtotal", EstiloCfdi.Dinero(c.Subtotal + e.Subtotal)),
        };

        if (c.Descuento is { } descuento && descuento != 0)
            lineas.Add(("Descuento", EstiloCfdi.Dinero(descuento)));

        // The key is tax code plus rate, so one tax at one rate from the CFDI and from every
        // consumption adds into a single line; the value keeps the factor text and a running
        // amount.
        var traslados = new Dictionary<(string Impuesto, decimal? Tasa), (string Factor, decimal Importe)>();

        void Sumar(string impuesto, decimal? tasa, string? factor, decimal importe)
        {
            var llave = (impuesto, tasa);
            // On a repeated key, the first factor seen is kept and only amounts add. For example,
            // 16.00 from the CFDI, then 32.00 and 8.00 from two consumptions, give one entry of
            // 56.00. A null factor on first insert becomes "Tasa".
            traslados[llave] = traslados.TryGetValue(llave, out var previo)
                ? (previo.Factor, previo.Importe + importe)
                : (factor ?? "Tasa", importe);
        }

        // Exempt transfers are left out here; retentions are listed separately further down.
        foreach (var i in c.Impuestos.Where(i => i.Tipo == "Traslado" && i.TipoFactor != "Exento"))
            Sumar(i.Impuesto, i.TasaOCuota, i.TipoFactor, i.Importe);

        foreach (var consumo in e.Consumos)
        foreach (var t in consumo.Traslados)
            Sumar(t.Impuesto, t.TasaOCuota, "Tasa", t.Importe);

        // Sorted by tax code ordinally, then by rate ascending, with null rates first.
        foreach (var ((impuesto, tasa), (factor, importe)) in traslados
            .OrderBy(x => x.Key.Impuesto, StringComparer.Ordinal)
            .ThenBy(x => x.Key.Tasa))
        {
            // Falls back to the raw code when the catalog has no name for it.
            var nombre = CatalogoCfdi.Impuesto.TryGetValue(impuesto, out var n) ? n : impuesto;
            lineas.Add((
                $"{nombre} trasladado {EstiloCfdi.Tasa(tasa, factor)}".Trim(),
                EstiloCfdi.Dinero(importe)));
        }

        // Only without detail lines are taxes derived as total minus subtotal, for example
        // 1,740.00 − 1,500.00 = 240.00. With lines present, their taxes already came in through
        // the traslados loop.
        if (e.Consumos.Count == 0)
        {
            // Sin detalle, los impuestos vienen agregados a nivel del complemento.
            var impuestos = e.Total - e.Subtotal;
            if (impuestos != 0)
                lineas.Add(("Impuestos del complemento (declarados)", EstiloCfdi.Dinero(impuestos)));
        }

        // Retentions come only from the CFDI, each listed on its own without merging, and with no
        // TipoFactor filter.
        foreach (var i in c.Impuestos.Where(i => i.Tipo == "Retención"))
        {
            var nombre = CatalogoCfdi.Impuesto.TryGetValue(i.Impuesto, out var n) ? n : i.Impuesto;
            lineas.Add((nombre + " retenido", EstiloCfdi.Dinero(i.Importe)));
        }

        // The amount in words and the final row both use totalRecibo, so they show the combined
        // figure rather than the CFDI's own total.
        BloquesCfdi.Cierre(
            s,
            EstiloCfdi.ImporteConLetraONull(totalRecibo, c.Moneda),
            lineas,
            ("Total general", EstiloCfdi.Dinero(totalRecibo)));
    }
}
