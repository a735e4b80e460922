/*
 * Builds the visual blocks of a CFDI PDF page with MigraDoc: the issuer header, the two-column
 * party area, related CFDI, the totals close, the stamp block with its QR code, and the page
 * footer. Each block method appends tables or paragraphs to the section or cell it receives, so
 * the caller's call order is the order the blocks appear on the page. Styling, text splitting and
 * hanging-indent rows come from EstiloCfdi. Catalog lookups turn codes into descriptions, and a
 * null description makes a row or fragment disappear.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Reportes;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using Color = MigraDocCore.DocumentObjectModel.Color;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;

namespace DescargaXML.Core.Pdf.Cfdi;

internal static class BloquesCfdi
{
    private const int LargoLineaSello = 112;

    /// <summary>
    /// Unknown or empty codes fall through to the generic title, so a code of "X" prints
    /// "Comprobante · X".
    /// </summary>
    public static string TituloTipo(string tipo) => tipo switch
    {
        "I" => "Factura · I - Ingreso",
        "E" => "Nota de crédito · E - Egreso",
        "T" => "Traslado · T - Traslado",
        "P" => "Recibo de pago · P - Pago",
        "N" => "Recibo de nómina · N - Nómina",
        _ => "Comprobante · " + tipo
    };

    /// <summary>
    /// The 11 cm and 7 cm columns add up to 18 cm, the usable width from EstiloCfdi.AnchoUtilCm.
    /// Issuer data goes on the left. Type, folio, date and UUID go on the right.
    /// </summary>
    public static void Encabezado(Section s, CfdiCompleto c, string registroPatronal = null)
    {
        var tabla = s.AddTable();
        tabla.Borders.Width = 0;
        tabla.AddColumn(Unit.FromCentimeter(11));
        tabla.AddColumn(Unit.FromCentimeter(7));
        var fila = tabla.AddRow();

        var izq = fila.Cells[0];
        var nombre = izq.AddParagraph();
        nombre.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        nombre.Format.Font.Size = 15;
        nombre.Format.SpaceAfter = Unit.FromPoint(3);
        // Only a null name falls back to the RFC. An empty name prints as an empty line.
        EstiloCfdi.Texto(nombre, c.NombreEmisor ?? c.RfcEmisor, 26);
        var rfc = izq.AddParagraph();
        rfc.Format.Font.Color = EstiloCfdi.Gris;
        EstiloCfdi.Texto(rfc, c.RfcEmisor, 20, mono: true);
        var regimen = CatalogoCfdi.Describir(CatalogoCfdi.RegimenFiscal, c.RegimenFiscalEmisor);
        // The regime fragment is appended only when the catalog knows the code, so an unknown
        // regime leaves just the RFC.
        if (regimen != null) { rfc.AddText(" · "); EstiloCfdi.Texto(rfc, regimen, 60); }
        var lugar = izq.AddParagraph();
        lugar.Format.Font.Color = EstiloCfdi.Gris;
        // The employer registration prefix appears only when a non-blank value is passed. The
        // place of issue always prints.
        if (!string.IsNullOrWhiteSpace(registroPatronal))
        {
            lugar.AddText("Registro patronal ");
            EstiloCfdi.Texto(lugar, registroPatronal, 20, mono: true);
            lugar.AddText(" · ");
        }
        lugar.AddText("Lugar de expedición: " + c.LugarExpedicion);

        var der = fila.Cells[1];
        der.Format.Alignment = ParagraphAlignment.Right;
        var tipo = der.AddParagraph(TituloTipo(c.TipoComprobante));
        tipo.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        tipo.Format.Font.Size = 9;
        tipo.Format.Font.Color = EstiloCfdi.Acento;
        // Blank parts are dropped before joining. Serie "A" with Folio "123" gives "A-123", a
        // Folio of "123" alone gives "123", and when both are blank the folio paragraph is
        // skipped.
        var folio = string.Join("-", new[] { c.Serie, c.Folio }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (folio.Length > 0)
        {
            var n = der.AddParagraph();
            n.Format.Font.Name = EstiloCfdi.FuenteSemibold;
            // Folios longer than 16 characters shrink from 17 pt to 12 pt so they fit the 7 cm
            // column.
            n.Format.Font.Size = folio.Length > 16 ? 12 : 17;
            EstiloCfdi.Texto(n, folio, 20);
        }
        der.AddParagraph(EstiloCfdi.FechaHora(c.Fecha));
        // A 36-character UUID is under the 40-character word limit, so it stays on one unbroken
        // line.
        EstiloCfdi.Linea_(der, c.Timbre.Uuid, 7, gris: true, mono: true, maxPalabra: 40);

        // An empty paragraph whose bottom border draws the rule that separates the header from the
        // body.
        var borde = s.AddParagraph();
        borde.Format.Borders.Bottom.Width = 0.75;
        borde.Format.Borders.Bottom.Color = EstiloCfdi.Tinta;
        borde.Format.SpaceAfter = Unit.FromPoint(10);
    }

    /// <summary>Dos columnas de igual ancho; devuelve las celdas izquierda y derecha.</summary>
    public static (Cell Izq, Cell Der) ColumnasPartes(Section s)
    {
        // 8.7 + 0.6 + 8.7 = 18 cm. The narrow middle column is only a gutter and is never
        // returned.
        var t = s.AddTable();
        t.Borders.Width = 0;
        t.AddColumn(Unit.FromCentimeter(8.7));
        t.AddColumn(Unit.FromCentimeter(0.6));
        t.AddColumn(Unit.FromCentimeter(8.7));
        var f = t.AddRow();
        return (f.Cells[0], f.Cells[2]);
    }

    /// <summary>
    /// Dato skips blank values, so any missing receptor field simply leaves out its row.
    /// </summary>
    public static void Receptor(Cell c, CfdiCompleto cfdi, string titulo = "Receptor")
    {
        EstiloCfdi.TituloSeccion(c, titulo);
        var nombre = c.AddParagraph();
        nombre.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        nombre.Format.Font.Size = 9.5;
        nombre.Format.SpaceAfter = Unit.FromPoint(2);
        EstiloCfdi.Texto(nombre, cfdi.NombreReceptor ?? cfdi.RfcReceptor, 34);
        EstiloCfdi.Dato(c, "RFC", cfdi.RfcReceptor, mono: true);
        EstiloCfdi.Dato(c, "Régimen fiscal", CatalogoCfdi.Describir(CatalogoCfdi.RegimenFiscal, cfdi.RegimenFiscalReceptor));
        // The postal code gets its "C.P." prefix only when it is non-empty. Otherwise null is
        // passed and the row is dropped.
        EstiloCfdi.Dato(c, "Domicilio fiscal", string.IsNullOrEmpty(cfdi.DomicilioFiscalReceptor) ? null : "C.P. " + cfdi.DomicilioFiscalReceptor);
        EstiloCfdi.Dato(c, "Uso del CFDI", CatalogoCfdi.Describir(CatalogoCfdi.UsoCfdi, cfdi.UsoCfdi));
    }

    public static void Relacionados(Section s, CfdiCompleto c)
    {
        // Nothing is emitted when there are no related CFDI, not even the spacer or the section
        // title.
        if (c.Relacionados == null || c.Relacionados.Count == 0) return;
        EstiloCfdi.Espacio(s, 6);
        EstiloCfdi.TituloSeccion(s, "CFDI relacionados");
        // GroupBy keeps groups in the order their relation type first appears, and UUIDs keep
        // their original order within each group.
        foreach (var grupo in c.Relacionados.GroupBy(r => r.TipoRelacion))
        {
            var titulo = s.AddParagraph();
            titulo.Format.Font.Color = EstiloCfdi.Gris;
            EstiloCfdi.Texto(titulo, CatalogoCfdi.Describir(CatalogoCfdi.TipoRelacion, grupo.Key) ?? "Sin tipo de relación");
            foreach (var r in grupo)
            {
                var linea = s.AddParagraph();
                linea.Format.LeftIndent = Unit.FromCentimeter(0.4);
                EstiloCfdi.Texto(linea, r.Uuid, 40, mono: true);
            }
        }
    }

    /// <summary>
    /// Lays out the totals in a four-column 18 cm table. Column 0 holds the amount in words, column
    /// 1 is a gutter, and columns 2 and 3 hold labels and values. The last row is always the total.
    /// </summary>
    public static void Cierre(Section s, string importeConLetra, IReadOnlyList<(string Etiqueta, string Valor)> renglones, (string Etiqueta, string Valor) total)
    {
        EstiloCfdi.Espacio(s, 6);
        var t = s.AddTable();
        t.Borders.Width = 0;
        t.AddColumn(Unit.FromCentimeter(11));
        t.AddColumn(Unit.FromCentimeter(0.6));
        t.AddColumn(Unit.FromCentimeter(4));
        t.AddColumn(Unit.FromCentimeter(2.4));
        // One row per entry plus the total. With three entries there are four rows, and index 3
        // takes the total.
        var total_filas = renglones.Count + 1;
        Row fila1 = null;
        for (var i = 0; i < total_filas; i++)
        {
            var r = t.AddRow();
            if (fila1 == null) fila1 = r;
            var esTotal = i == total_filas - 1;
            var (etiqueta, valor) = esTotal ? total : renglones[i];
            Renglon(r, etiqueta, valor, esTotal);
        }
        // A null amount in words (see ImporteConLetraONull) leaves the left column empty.
        if (importeConLetra != null && fila1 != null)
        {
            var letra = fila1.Cells[0];
            EstiloCfdi.Linea_(letra, "Importe con letra", 8.5, gris: true);
            var n = letra.AddParagraph();
            n.Format.Font.Name = EstiloCfdi.FuenteSemibold;
            EstiloCfdi.Texto(n, importeConLetra, 60);
            // Merges the first row's left cell across all remaining rows. With four rows MergeDown
            // is 3, and with no entries it is 0.
            letra.MergeDown = total_filas - 1;
        }
    }

    /// <summary>
    /// Fills only cells 2 and 3. The total row gets a top rule and a larger semibold font, and the
    /// other rows only get a little space after. The value is added as-is, without word splitting.
    /// </summary>
    private static void Renglon(Row r, string etiqueta, string valor, bool esTotal)
    {
        var e = r.Cells[2];
        var v = r.Cells[3];
        var ep = e.AddParagraph();
        var vp = v.AddParagraph();
        vp.Format.Alignment = ParagraphAlignment.Right;
        if (esTotal)
        {
            e.Borders.Top.Width = v.Borders.Top.Width = 0.75;
            e.Borders.Top.Color = v.Borders.Top.Color = EstiloCfdi.Tinta;
            ep.Format.SpaceBefore = vp.Format.SpaceBefore = Unit.FromPoint(3);
            ep.Format.Font.Name = vp.Format.Font.Name = EstiloCfdi.FuenteSemibold;
            ep.Format.Font.Size = vp.Format.Font.Size = 11;
        }
        else ep.Format.SpaceAfter = vp.Format.SpaceAfter = Unit.FromPoint(1.5);
        EstiloCfdi.Texto(ep, etiqueta, 60);
        vp.AddText(valor);
    }

    /// <summary>
    /// The 3 cm and 15 cm columns give 18 cm. The 2.6 cm QR image with a locked aspect ratio fits
    /// inside the 3 cm column.
    /// </summary>
    public static void Timbre(Section s, CfdiCompleto c, string version)
    {
        EstiloCfdi.Espacio(s, 10);
        var t = s.AddTable();
        t.Borders.Width = 0;
        t.Borders.Top.Width = 0.5;
        t.Borders.Top.Color = EstiloCfdi.Linea;
        t.AddColumn(Unit.FromCentimeter(3));
        t.AddColumn(Unit.FromCentimeter(15));
        var fila = t.AddRow();

        var qr = fila.Cells[0].AddImage(QrImagen(GeneradorPdfCfdi.UrlQr(c)));
        qr.Width = Unit.FromCentimeter(2.6);
        qr.LockAspectRatio = true;

        var meta = fila.Cells[1];
        meta.Format.Font.Size = 6.6;
        meta.Format.Font.Color = EstiloCfdi.Gris;
        Meta(meta,
            ("Certificado del emisor", c.NoCertificado ?? "", true),
            ("Certificado del SAT", c.Timbre.NoCertificadoSat, true),
            ("Fecha de certificación", EstiloCfdi.FechaHora(c.Timbre.FechaTimbrado), false));
        // The empty third entry keeps this pair of lines on the same three tab positions as the
        // first Meta call.
        Meta(meta,
            ("Proveedor de certificación", c.Timbre.RfcProvCertif, true),
            ("Versión", version, false),
            ("", "", false));
        // Each long block is skipped when its value is empty.
        BloqueLargo(meta, "Sello digital del CFDI", c.Timbre.SelloCfd);
        BloqueLargo(meta, "Sello del SAT", c.Timbre.SelloSat);
        BloqueLargo(meta, "Cadena original del complemento de certificación digital del SAT", GeneradorPdfCfdi.CadenaOriginalTimbre(c.Timbre));
    }

    /// <summary>
    /// Writes one labels line and one values line with the same tab stops, so each label sits
    /// directly above its value. With three cells they start at 0, 5 and 10 cm. A tab comes before
    /// every cell except the first.
    /// </summary>
    private static void Meta(Cell c, params (string Etiqueta, string Valor, bool Mono)[] celdas)
    {
        var etiquetas = c.AddParagraph();
        etiquetas.Format.TabStops.AddTabStop(Unit.FromCentimeter(5));
        etiquetas.Format.TabStops.AddTabStop(Unit.FromCentimeter(10));
        var valores = c.AddParagraph();
        valores.Format.TabStops.AddTabStop(Unit.FromCentimeter(5));
        valores.Format.TabStops.AddTabStop(Unit.FromCentimeter(10));
        valores.Format.SpaceAfter = Unit.FromPoint(3);
        valores.Format.Font.Color = EstiloCfdi.Tinta;
        for (var i = 0; i < celdas.Length; i++)
        {
            if (i > 0) { etiquetas.AddTab(); valores.AddTab(); }
            etiquetas.AddText(celdas[i].Etiqueta);
            EstiloCfdi.Texto(valores, celdas[i].Valor, 40, mono: celdas[i].Mono);
        }
    }

    /// <summary>Un bloque largo (sello, cadena original) en fuente monoespaciada, partido en líneas.</summary>
    private static void BloqueLargo(Cell c, string etiqueta, string valor)
    {
        // Null or empty values produce neither the label nor the body.
        if (string.IsNullOrEmpty(valor)) return;
        var e = c.AddParagraph();
        e.Format.SpaceBefore = Unit.FromPoint(2);
        var fe = e.AddFormattedText(etiqueta);
        fe.Font.Name = EstiloCfdi.FuenteSemibold;
        fe.Color = EstiloCfdi.Tinta;
        var p = c.AddParagraph();
        p.Format.Font.Name = EstiloCfdi.FuenteMono;
        p.Format.Font.Size = 6;
        // The value is cut into pieces with a length limit of 112, and the pieces are joined with
        // line breaks inside one paragraph rather than as separate paragraphs.
        var partes = PdfBase.Trocear(valor, LargoLineaSello).ToList();
        for (var i = 0; i < partes.Count; i++)
        {
            if (i > 0) p.AddLineBreak();
            p.AddText(partes[i]);
        }
    }

    public static void Pie(Section s)
    {
        // Only the primary footer is set, and it repeats on every page of the section.
        var p = s.Footers.Primary.AddParagraph();
        p.Format.Font.Size = 6.5;
        p.Format.Font.Color = EstiloCfdi.Gris;
        p.Format.Borders.Top.Width = 0.5;
        p.Format.Borders.Top.Color = EstiloCfdi.Linea;
        p.Format.Borders.DistanceFromTop = Unit.FromPoint(4);
        // The right-aligned tab at 18 cm pushes the page counter to the right edge of the usable
        // width.
        p.Format.TabStops.AddTabStop(Unit.FromCentimeter(18), TabAlignment.Right);
        p.AddText("Este documento es una representación impresa de un CFDI.");
        p.AddTab();
        p.AddText("Hoja ");
        // The page field and the page-count field are filled in when the document is rendered,
        // which gives "Hoja 2 de 5".
        p.AddPageField();
        p.AddText(" de ");
        p.AddNumPagesField();
        p.AddText(" · Generado con PELTERIO Control Agent");
    }

    /// <summary>Código QR como PNG en escala de grises, como imagen en memoria para MigraDoc.</summary>
    public static ImageSource.IImageSource QrImagen(string contenido)
    {
        using var generador = new QRCoder.QRCodeGenerator();
        using var qr = generador.CreateQrCode(contenido, QRCoder.QRCodeGenerator.ECCLevel.M);
        // ECC level M is the QR error-correction level.
        var png = QrPng.Gris(qr.ModuleMatrix, 4, 4);
        return ImageSource.FromBinary("qr.png", () => png, 100);
    }

    public static string MonedaConTipoCambio(string moneda, string tipoCambio)
    {
        var nombre = CatalogoCfdi.Describir(CatalogoCfdi.Moneda, moneda);
        // A currency code the catalog does not know yields null, and no exchange rate is shown
        // either.
        if (nombre == null) return null;
        // MXN or a blank rate gives just the currency name. "USD" with "17.25" gives the name
        // followed by " · TC 17.25".
        if (moneda == "MXN" || string.IsNullOrWhiteSpace(tipoCambio)) return nombre;
        return nombre + " · TC " + tipoCambio;
    }

    /// <summary>
    /// A blank key returns null without a lookup, so a caller using Dato drops the row.
    /// </summary>
    public static string FormaPago(string clave)
        => string.IsNullOrWhiteSpace(clave) ? null : CatalogoCfdi.Describir(CatalogoSat.FormasPago, clave);

    public static string MetodoPago(string clave)
        => string.IsNullOrWhiteSpace(clave) ? null : CatalogoCfdi.Describir(CatalogoCfdi.MetodoPago, clave);
}
