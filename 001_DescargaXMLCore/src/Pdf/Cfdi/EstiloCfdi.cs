/*
 * Holds the shared palette, fonts, page setup and formatting helpers that every CFDI PDF block
 * uses. NuevoDocumento must run first, because it sets the Normal style that all paragraphs
 * inherit. NuevaSeccion fixes the Letter page and margins that the 18 cm layouts assume. The
 * helpers add paragraphs or rows to a given cell, section or table and rely on TextoSeguro to
 * break over-long words. Formatting uses the invariant culture, so output does not depend on the
 * machine's locale.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Pdf.Fuentes;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using Color = MigraDocCore.DocumentObjectModel.Color;

namespace DescargaXML.Core.Pdf.Cfdi;

/// <summary>Colores, tipografía y helpers de los PDF de CFDI.</summary>
internal static class EstiloCfdi
{
    /// <summary>
    /// Expects the form "#RRGGBB" and reads each pair as a base-16 byte, so "#0A10FF" becomes 10,
    /// 16, 255. A shorter string throws.
    /// </summary>
    public static Color Hex(string hex) => new(
        Convert.ToByte(hex.Substring(1, 2), 16),
        Convert.ToByte(hex.Substring(3, 2), 16),
        Convert.ToByte(hex.Substring(5, 2), 16));

    public static readonly Color Tinta = Hex("#14202E");        // texto principal
    public static readonly Color Gris = Hex("#5F6B7D");
    public static readonly Color Linea = Hex("#E1E6ED");
    public static readonly Color Acento = Hex("#124F8A");
    public static readonly Color FondoAcento = Hex("#EAF3FC");
    public static readonly Color FondoSuave = Hex("#F4F6F9");
    public const string Fuente = "Selawik";
    public const string FuenteSemibold = "Selawik Semibold";
    public const string FuenteMono = "Consolas";
    /// <summary>
    /// Letter width 21.59 cm minus two 1.5 cm margins leaves 18.59 cm, and the 18 cm table layouts
    /// fit inside it.
    /// </summary>
    public const double AnchoUtilCm = 18.0;

    public static string Dinero(decimal v) => PdfBase.Dinero(v);

    /// <summary>
    /// "HH" gives a 24-hour clock, and the invariant culture keeps the "/" and ":" separators
    /// fixed.
    /// </summary>
    public static string FechaHora(DateTime d) => d.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    public static string Fecha(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Cantidades y unitarios: sin ceros de más.</summary>
    public static string Numero(decimal v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>La tasa de un impuesto: en cuota se muestra el valor; en tasa o exenta, el porcentaje.</summary>
    public static string Tasa(decimal? t, string tipoFactor) => t == null ? ""
        : tipoFactor == "Cuota" ? "cuota " + Numero(t.Value)
        : ((t.Value * 100m)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";

    public static Document NuevoDocumento(string titulo)
    {
        var d = PdfBase.NuevoDocumento(titulo);
        // Changing Normal sets the default font, size and color for every paragraph that does not
        // override them.
        var normal = d.Styles["Normal"];
        normal.Font.Name = Fuente;
        normal.Font.Size = 8.5;
        normal.Font.Color = Tinta;
        return d;
    }

    public static Section NuevaSeccion(Document d)
    {
        // Page setup belongs to each section, so every section must be created here to get the
        // same margins.
        var s = d.AddSection();
        s.PageSetup.PageFormat = PageFormat.Letter;
        s.PageSetup.LeftMargin = s.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        s.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        s.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);
        s.PageSetup.FooterDistance = Unit.FromCentimeter(0.8);
        return s;
    }

    /// <summary>Agrega texto al párrafo partiendo las palabras más largas que <paramref name="maxPalabra"/>; con <paramref name="mono"/>, en fuente monoespaciada.</summary>
    public static void Texto(Paragraph p, string texto, int maxPalabra = 60, bool mono = false)
        => TextoSeguro.Agregar(p, texto ?? "", maxPalabra, mono ? FuenteMono : null);

    /// <summary>Párrafo de línea en celda, con tamaño ajustable.</summary>
    public static Paragraph Linea_(Cell c, string texto, double tamano = 8.5, bool gris = false, bool mono = false, int maxPalabra = 60)
    {
        var p = c.AddParagraph();
        p.Format.Font.Size = tamano;
        if (gris) p.Format.Font.Color = Gris;
        Texto(p, texto, maxPalabra, mono);
        return p;
    }

    public static void TituloSeccion(DocumentObject destino, string titulo)
    {
        // Only cells and sections are accepted, and any other target throws ArgumentException.
        var p = destino is Cell c ? c.AddParagraph() : (destino is Section s ? s.AddParagraph()
            : throw new ArgumentException("Destino no soportado", nameof(destino)));
        p.Format.Font.Name = FuenteSemibold;
        p.Format.Font.Size = 7;
        p.Format.Font.Color = Acento;
        p.Format.SpaceBefore = Unit.FromPoint(2);
        p.Format.SpaceAfter = Unit.FromPoint(4);
        p.AddText(titulo.ToUpperInvariant());
    }

    /// <summary>Fila "Etiqueta: valor" en una celda con sangría francesa.</summary>
    public static void Dato(Cell c, string etiqueta, string valor, double anchoEtiquetaCm = 2.9, bool mono = false)
    {
        // Blank values add nothing, and omitting a row this way is how optional fields disappear
        // from the PDF.
        if (string.IsNullOrWhiteSpace(valor)) return;
        var p = c.AddParagraph();
        // Hanging indent: the negative first-line indent pulls the label back to the edge, the tab
        // at the same width starts the value, and wrapped lines align under the value.
        p.Format.LeftIndent = Unit.FromCentimeter(anchoEtiquetaCm);
        p.Format.FirstLineIndent = Unit.FromCentimeter(-anchoEtiquetaCm);
        p.Format.TabStops.AddTabStop(Unit.FromCentimeter(anchoEtiquetaCm));
        p.AddFormattedText(etiqueta).Color = Gris;
        p.AddTab();
        Texto(p, valor, 48, mono);
    }

    /// <summary>Tabla con cabecera sombreada que se repite en cada página.</summary>
    public static Table NuevaTabla(Section s, double[] anchosCm, string[] encabezados, bool[] derecha)
    {
        // The encabezados and derecha arrays are indexed together and must not be longer than
        // anchosCm, because Cells[i] needs an existing column.
        var t = s.AddTable();
        t.Borders.Width = 0;
        t.LeftPadding = t.RightPadding = Unit.FromPoint(3);
        foreach (var a in anchosCm) t.AddColumn(Unit.FromCentimeter(a));
        var cab = t.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of each page the table spans.
        cab.HeadingFormat = true;
        cab.Shading.Color = FondoAcento;
        cab.TopPadding = cab.BottomPadding = Unit.FromPoint(3);
        for (var i = 0; i < encabezados.Length; i++)
        {
            var p = cab.Cells[i].AddParagraph(encabezados[i].ToUpperInvariant());
            p.Format.Font.Name = FuenteSemibold;
            p.Format.Font.Size = 6.8;
            p.Format.Font.Color = Acento;
            if (derecha[i]) p.Format.Alignment = ParagraphAlignment.Right;
        }
        return t;
    }

    public static Row FilaDatos(Table t, bool[] derecha)
    {
        var r = t.AddRow();
        r.TopPadding = r.BottomPadding = Unit.FromPoint(3);
        r.Borders.Bottom.Width = 0.5;
        r.Borders.Bottom.Color = Linea;
        // Applies right alignment per cell, so each paragraph added later inherits it. The length
        // of derecha must not exceed the table's column count.
        for (var i = 0; i < derecha.Length; i++)
            if (derecha[i]) r.Cells[i].Format.Alignment = ParagraphAlignment.Right;
        return r;
    }

    public static void Espacio(Section s, double puntos)
    {
        var p = s.AddParagraph();
        p.Format.SpaceAfter = Unit.FromPoint(puntos);
    }

    public static string? ImporteConLetraONull(decimal total, string moneda)
    {
        // Currency code "XXX" gets no amount in words.
        if (moneda == "XXX") return null;
        // An out-of-range amount also yields null instead of failing, and Cierre then leaves the
        // amount-in-words area blank.
        try { return ImporteConLetra.Convertir(total, moneda); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
