/*
 * Lays out an income CFDI as a document section: header, receiver and payment columns, a concepts
 * table, a totals block, and then optional sections in a fixed order. Construir drives the layout
 * from top to bottom and hands shared blocks to BloquesCfdi. The private Conceptos method fills
 * one row per concept, stacking lines for unit, description identifiers and per-concept taxes. A
 * fuel complement with consumptions or declared totals makes FormatoCombustible add its own
 * section, including a second, combined totals block, after this one.
 */
namespace DescargaXML.Core.Pdf.Cfdi;

using DescargaXML.Core.Cfdi;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

/// <summary>Factura de venta y de flete de transporte (ingreso con CartaPorte).</summary>
internal static class FormatoIngreso
{
    /// <summary>
    /// Six columns; Derecha right-aligns quantity and the three money columns.
    /// </summary>
    private static readonly double[] Anchos = { 1.4, 2.4, 7, 2.3, 2.2, 2.7 };
    private static readonly bool[] Derecha = { true, false, false, true, true, true };

    public static void Construir(Section s, CfdiCompleto c)
    {
        BloquesCfdi.Encabezado(s, c, null);

        var (izquierda, derecha) = BloquesCfdi.ColumnasPartes(s);

        BloquesCfdi.Receptor(izquierda, c, "Receptor");

        EstiloCfdi.TituloSeccion(derecha, "Pago");
        EstiloCfdi.Dato(derecha, "Forma de pago",
            BloquesCfdi.FormaPago(c.FormaPago), 2.9, mono: false);
        EstiloCfdi.Dato(derecha, "Método de pago",
            BloquesCfdi.MetodoPago(c.MetodoPago), 2.9, mono: false);
        EstiloCfdi.Dato(derecha, "Condiciones", c.CondicionesDePago, 2.9, mono: false);
        EstiloCfdi.Dato(derecha, "Moneda",
            BloquesCfdi.MonedaConTipoCambio(c.Moneda, c.TipoCambio), 2.9, mono: false);
        EstiloCfdi.Dato(derecha, "Exportación",
            CatalogoCfdi.Describir(CatalogoCfdi.Exportacion, c.Exportacion), 2.9, mono: false);

        EstiloCfdi.Espacio(s, 8);

        Conceptos(s, c);

        var lineas = new List<(string Etiqueta, string Monto)>
        {
            ("Subtotal", EstiloCfdi.Dinero(c.Subtotal)),
        };

        if (c.Descuento is { } descuento && descuento != 0)
            lineas.Add(("Descuento", EstiloCfdi.Dinero(descuento)));

        // Each tax is listed as it comes, with no merging of equal tax and rate pairs. Exempt
        // entries of any kind are skipped, and any Tipo other than "Traslado" is labeled as
        // retained.
        foreach (var i in c.Impuestos)
        {
            if (i.TipoFactor == "Exento")
                continue;

            var nombre = CatalogoCfdi.Impuesto.TryGetValue(i.Impuesto, out var n) ? n : i.Impuesto;

            lineas.Add(i.Tipo == "Traslado"
                ? ($"{nombre} trasladado {EstiloCfdi.Tasa(i.TasaOCuota, i.TipoFactor)}".Trim(),
                    EstiloCfdi.Dinero(i.Importe))
                : (nombre + " retenido", EstiloCfdi.Dinero(i.Importe)));
        }

        BloquesCfdi.Cierre(
            s,
            EstiloCfdi.ImporteConLetraONull(c.Total, c.Moneda),
            lineas,
            ("Total", EstiloCfdi.Dinero(c.Total)));

        // The fuel section needs at least one consumption or a declared subtotal or total; an
        // empty complement with neither is omitted.
        if (c.Combustible is { } combustible
            && (combustible.NumeroConsumos > 0
                || combustible.SubTotalDeclarado is not null
                || combustible.TotalDeclarado is not null))
        {
            FormatoCombustible.Construir(s, c, combustible);
        }

        BloquesCfdi.Relacionados(s, c);

        BloquesCfdi.Timbre(s, c, c.Version);
        BloquesCfdi.Pie(s);
    }

    private static void Conceptos(Section s, CfdiCompleto c)
    {
        // With no concepts, no table is created at all, not even the header row.
        if (c.Conceptos.Count == 0)
            return;

        var tabla = EstiloCfdi.NuevaTabla(
            s,
            Anchos,
            ["Cant.", "Unidad", "Descripción", "P. unitario", "Impuestos", "Importe"],
            Derecha);

        foreach (var concepto in c.Conceptos)
        {
            var r = EstiloCfdi.FilaDatos(tabla, Derecha);
            r.Cells[0].AddParagraph(EstiloCfdi.Numero(concepto.Cantidad));

            // Unidad: clave y nombre del catálogo, apilados en una celda.
            EstiloCfdi.Linea_(r.Cells[1], concepto.ClaveUnidad, 8.5, false, false, 12);
            // The unit name comes from Unidad if present, otherwise from a catalog lookup by
            // ClaveUnidad; if both fail, only the key line appears.
            var unidad = concepto.Unidad
                ?? (concepto.ClaveUnidad is { } cu && CatalogoCfdi.Unidad.TryGetValue(cu, out var un) ? un : null);
            if (unidad is not null)
                EstiloCfdi.Linea_(r.Cells[1], unidad, 7.5, true, false, 14);

            EstiloCfdi.Linea_(r.Cells[2], concepto.Descripcion, 8.5, false, false, 32);
            // Null parts are dropped before joining, and an empty NoIdentificacion or ObjetoImp
            // counts as absent. So a key plus a present ObjetoImp yields two parts separated by "
            // · ".
            var ids = string.Join(" · ", new[]
            {
                concepto.ClaveProdServ,
                concepto.NoIdentificacion is { Length: > 0 } ni ? $"No. ident. {ni}" : null,
                concepto.ObjetoImp is { Length: > 0 } oi ? $"Objeto imp. {oi}" : null,
            }.Where(x => x is not null));

            // The identifier line is added only when at least one part survived.
            if (ids.Length > 0)
                EstiloCfdi.Linea_(r.Cells[2], ids, 7.5, true, false, 32);

            if (concepto.CuentasPrediales is { Count: > 0 } predial)
                EstiloCfdi.Linea_(r.Cells[2], "Cuenta predial: " + string.Join(", ", predial),
                    7.5, true, false, 32);

            r.Cells[3].AddParagraph(EstiloCfdi.Dinero(concepto.ValorUnitario));
            // A null tax list is treated as empty. Exempt taxes show only the name plus "exento",
            // while others show the rate or "Ret." and, when Importe has a value, an amount line
            // below.
            foreach (var impuesto in concepto.Impuestos ?? [])
            {
                var nombre = CatalogoCfdi.Impuesto.TryGetValue(impuesto.Impuesto, out var n) ? n : impuesto.Impuesto;
                if (impuesto.TipoFactor == "Exento")
                    r.Cells[4].AddParagraph(nombre + " exento");
                else
                {
                    r.Cells[4].AddParagraph(impuesto.Tipo == "Traslado"
                        ? $"{nombre} {EstiloCfdi.Tasa(impuesto.TasaOCuota, impuesto.TipoFactor)}"
                        : "Ret. " + nombre);
                    if (impuesto.Importe is { } importeImpuesto)
                        EstiloCfdi.Linea_(r.Cells[4], EstiloCfdi.Dinero(importeImpuesto), 7.5, true, false, 60);
                }
            }

            r.Cells[5].AddParagraph(EstiloCfdi.Dinero(concepto.Importe));
            // The discount is stacked under the amount only when present and nonzero.
            if (concepto.Descuento is { } descuento && descuento != 0)
                EstiloCfdi.Linea_(r.Cells[5], "Desc. " + EstiloCfdi.Dinero(descuento), 7.5, true, false, 60);
        }
    }
}
