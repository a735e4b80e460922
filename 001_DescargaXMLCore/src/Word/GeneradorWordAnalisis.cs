/*
 * Builds the financial-analysis Word report as a byte array, either from scratch or inside an
 * uploaded template whose body is replaced while its styles, headers, footers and page setup are
 * kept. Generar copies the template into a memory stream, opens or creates the package, saves the
 * last body section properties, empties the body and resolves the style ids through
 * AsegurarEstilos. The Constructor then appends paragraphs and tables section by section, and the
 * saved section properties are added last before the document properties are set. The static
 * helpers turn amounts, periods and status codes into readable Spanish text. Limpiar scrubs text
 * before it is written into the XML.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DescargaXML.Core.Word;

public static partial class GeneradorWordAnalisis
{
    /// <summary>
    /// Disclaimer written in italics as the last cover paragraph by Portada.
    /// </summary>
    public const string Leyenda =
        "Este análisis se elaboró con base en la información disponible al corte y está sujeto a la revisión del contador. No constituye un dictamen ni una opinión sobre el cumplimiento de obligaciones.";

    /// <summary>
    /// Source labels for the adjustments and notes tables; Ajustes writes them as-is in table cells
    /// and lowercased in the source lines.
    /// </summary>
    public const string EtiquetaAjustesPropuestos = "Propuestos por el contador";
    public const string EtiquetaDichoPorContador = "Dicho por el contador";

    /// <summary>
    /// Heading texts, numbered in the same order in which Armar calls the section methods; each
    /// method writes its title with the resolved Heading1 style.
    /// </summary>
    public const string TituloResumen = "1. Resumen";
    public const string TituloSituacionFiscal = "2. Situación fiscal";
    public const string TituloEstados = "3. Estados financieros";
    public const string TituloRazones = "4. Razones financieras";
    public const string TituloCalidad = "5. Calidad de la información";
    public const string TituloAjustes = "6. Ajustes propuestos y notas del contador";
    public const string TituloPreguntas = "7. Preguntas para el contador";

    /// <summary>
    /// Source name interpolated into the source line under every financial statement table.
    /// </summary>
    private const string FuenteContabilidad = "contabilidad";

    private static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;
    /// <summary>
    /// Recognises reasons stored as raw error text, case-insensitively; the last alternative
    /// catches durations such as "500 ms" or "30ms".
    /// </summary>
    private static readonly Regex MotivoTecnico = new(
        "timeout|exceeded|exception|object reference|null ?reference|stack ?trace|an error occurred|\\d\\s?ms\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Subset of MotivoTecnico for time-related failures; MotivoLegible checks it only after
    /// MotivoTecnico has matched, to pick between the two readable messages.
    /// </summary>
    private static readonly Regex MotivoDeTiempo = new(
        "timeout|exceeded|\\d\\s?ms\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Resolved style ids, which can differ from the style names when Agregar had to rename them to
    /// avoid a collision. TablaSinBordes tells Tabla to add direct borders.
    /// </summary>
    private sealed record Estilos(
        string Title, string Heading1, string Heading2, string Normal, string Tabla,
        bool TablaSinBordes);

    /// <summary>Genera el documento .docx con el formato de despacho descargado.</summary>
    /// <param name="formato">El .docx cargado dentro de la app, si lo hay.</param>
    public static byte[] Generar(DatosAnalisisWord datos, Stream formato) =>
        Generar(datos, formato == null ? null : LeerTodo(formato));

    /// <param name="formato">
    /// El .docx cargado dentro de la app, si lo hay. Sus encabezados, pie de página y
    /// estilos se conservan.
    /// </param>
    public static byte[] Generar(DatosAnalisisWord datos, byte[] formato = null)
    {
        // A null payload is rejected before any stream or package work starts.
        ArgumentNullException.ThrowIfNull(datos);

        // The same stream holds the template copy, is edited in place by the SDK and supplies the
        // final bytes.
        var salida = new MemoryStream();
        // An empty template array is treated like no template, so a blank document is created and
        // the document defaults are set.
        if (formato != null && formato.Length > 0)
        {
            salida.Write(formato, 0, formato.Length);
        }
        // conFormato decides both whether the package is opened or created and whether
        // AsegurarEstilos may add DocDefaults.
        var conFormato = salida.Length > 0;
        // Rewinds after the copy so the SDK reads the package from its start.
        salida.Position = 0;

        // Escribir el mismo MemoryStream que entró abre un contenedor no conforme con el
        // estándar ECMA-376; OpenXML SDK 3.x lo rechaza al guardar.
        using (var doc = conFormato
                   ? WordprocessingDocument.Open(salida, true,
                       FormatoAnalisisDespacho.OpcionesApertura())
                   : WordprocessingDocument.Create(salida, WordprocessingDocumentType.Document, true))
        {
            // A template may lack a main part, document or body; each missing piece is created so
            // the rest of the method can assume all three exist.
            var main = doc.MainDocumentPart ?? doc.AddMainDocumentPart();
            main.Document ??= new Document();
            var body = main.Document.Body ?? main.Document.AppendChild(new Body());

            // Conservar el sectPr del cuerpo del despacho: encabezado, pie y tamaño.
            var seccion = body.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true)
                          as SectionProperties ?? SeccionPorOmision();

            // Must run after the clone above: the body-level sectPr is a child of the body, so it
            // would be lost here, and it is appended again after the content so it stays the
            // body's last child.
            body.RemoveAllChildren();

            // Los hipervínculos del cuerpo quedaron en el paquete con relaciones externas;
            // los de los encabezados y el pie se conservan.
            foreach (var rel in main.HyperlinkRelationships.ToList())
            {
                // The relationship list is copied with ToList first because deleting from the
                // collection being enumerated would change it mid-loop.
                main.DeleteReferenceRelationship(rel.Id);
            }

            // nuevo is true only when there was no usable template.
            var estilos = AsegurarEstilos(main, nuevo: !conFormato);

            // The builder collects every element in memory; nothing reaches the body until Armar
            // returns the full list.
            var constructor = new Constructor(datos, estilos);
            foreach (var el in constructor.Armar())
            {
                body.AppendChild(el);
            }

            // Appended after all content, so the page size, margins, header and footer references
            // keep applying to the whole body.
            body.AppendChild(seccion);
            Propiedades(doc, datos);
            // The package is fully written to the stream when the using block disposes the
            // document, which is why ToArray is read only afterwards.
            main.Document.Save();
        }
        // MemoryStream.ToArray returns the whole buffer regardless of the current position.
        return salida.ToArray();
    }

    /// <summary>
    /// Copies from the stream's current position to its end; an already consumed stream yields an
    /// empty array, which Generar treats as no template.
    /// </summary>
    private static byte[] LeerTodo(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static void Propiedades(WordprocessingDocument doc, DatosAnalisisWord datos)
    {
        // Sets a fixed application name and removes any company and manager carried over from the
        // template, so they do not appear in the generated file.
        var props = doc.ExtendedFilePropertiesPart ?? doc.AddExtendedFilePropertiesPart();
        props.Properties ??= new DocumentFormat.OpenXml.ExtendedProperties.Properties();
        props.Properties.Application = new DocumentFormat.OpenXml.ExtendedProperties.Application("Control Agent");
        props.Properties.Company?.Remove();
        props.Properties.Manager?.Remove();
        props.Properties.Save();

        // The title combines the company name with the range texts, for example "Análisis
        // financiero X 2024-01 a 2024-06" when DesdeTexto and HastaTexto are those strings.
        var pp = doc.PackageProperties;
        pp.Title = $"Análisis financiero {datos.EmpresaNombre} {datos.Rango.DesdeTexto} a {datos.Rango.HastaTexto}";
        doc.PackageProperties.Creator = "Control Agent";
        doc.PackageProperties.LastModifiedBy = "Control Agent";
        // A creation time already present in a template is kept; only the modification time is
        // refreshed on every call.
        doc.PackageProperties.Created ??= DateTime.UtcNow;
        doc.PackageProperties.Modified = DateTime.UtcNow;
    }

    /// <summary>
    /// Fallback section used only when the body had no section properties, which is always the case
    /// for a newly created document.
    /// </summary>
    private static SectionProperties SeccionPorOmision() => new(
        new PageSize { Width = 12240, Height = 15840 },
        new PageMargin
        {
            Top = 1417,
            Bottom = 1417,
            Left = 1417U,
            Right = 1417U,
            Header = 708U,
            Footer = 708U,
            Gutter = 0U,
        });

    // Estilos con un nombre conocido gana el del documento: así el formato queda
    // aplicado. Donde falta uno se crea con ese mismo nombre y un id que no choque con
    // los que vienen del despacho.
    private static Estilos AsegurarEstilos(MainDocumentPart main, bool nuevo)
    {
        // Creates the styles part and its root when the template has none, so the lookups below
        // always have a Styles element to search.
        var part = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
        part.Styles ??= new Styles();
        var styles = part.Styles;

        // En un documento nuevo se fijan los valores por omisión: Calibri 11, español de
        // México e interlineado. Solo en uno nuevo: redefinir DocDefaults de un documento
        // cargado habría de reflujarlo entero.
        if (nuevo && styles.DocDefaults == null)
        {
            // Prepended rather than appended because the schema places docDefaults before the
            // style definitions.
            styles.PrependChild(new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts
                        {
                            Ascii = "Calibri", HighAnsi = "Calibri", EastAsia = "Calibri",
                            ComplexScript = "Calibri",
                        },
                        new FontSize { Val = "22" },
                        new FontSizeComplexScript { Val = "22" },
                        new Languages { Val = "es-MX", EastAsia = "es-MX", Bidi = "ar-SA" })),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(
                        new SpacingBetweenLines
                        {
                            After = "120",
                            Line = "264",
                            LineRule = LineSpacingRuleValues.Auto,
                        }))));
        }

        // Normal is resolved by name first, then by whichever paragraph style is marked as
        // default, and created only if both fail. Every style added later is based on the id found
        // here.
        var normal = Buscar(styles, StyleValues.Paragraph, "normal")
                     ?? styles.Elements<Style>()
                         .FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)
                         ?.StyleId?.Value;
        // Agregar may return an id other than "Normal" if a style with that id already exists
        // under another name.
        normal ??= Agregar(styles, new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
        {
            Type = StyleValues.Paragraph,
            Default = true,
            StyleId = "Normal",
        });

        // Title and both headings are looked up by normalized name, so a template's "heading 1" is
        // reused. Created ones inherit from the resolved Normal, so they pick up the template's
        // body font.
        var title = Buscar(styles, StyleValues.Paragraph, "title")
                    ?? Agregar(styles, EstiloTexto("Title", "Title", normal, 0,
                        color: "1F3864", tamano: "40", conservarConSiguiente: false, nivel: 0,
                        despues: "120", antes: "0"));
        // Headings get keep-with-next and outline levels 0 and 1; font sizes are in half-points,
        // so "30" and "24" mean 15 pt and 12 pt.
        var h1 = Buscar(styles, StyleValues.Paragraph, "heading1")
                 ?? Agregar(styles, EstiloTexto("Heading1", "heading 1", normal, 9, "1F3864", "30",
                     conservarConSiguiente: true, nivel: 0, despues: "120", antes: "360"));
        var h2 = Buscar(styles, StyleValues.Paragraph, "heading2")
                 ?? Agregar(styles, EstiloTexto("Heading2", "heading 2", normal, 9, "2F5496", "24",
                     conservarConSiguiente: true, nivel: 1, despues: "80", antes: "240"));
        // Se usa Table Grid, si no el estilo de tabla del formato, y si no uno genérico;
        // cuando el elegido no trae bordes, la tabla lleva los bordes finos directos.
        var tabla = Buscar(styles, StyleValues.Table, "tablegrid");
        // Fallback chain for the table style: Table Grid by name, then the template's own table
        // style, then a generic one added with thin borders.
        if (tabla == null)
        {
            tabla = EstiloTablaDelFormato(styles);
            tabla ??= Agregar(styles, EstiloTablaGenerico());
        }

        // Saved before the borders check so the styles part reflects every style added above.
        part.Styles.Save();
        // Computed after any addition; when the generic style was added it carries borders, so no
        // direct borders are needed.
        return new Estilos(title, h1, h2, normal, tabla, !TieneBordes(styles, tabla));
    }

    /// <summary>
    /// Removes only plain spaces and lowercases invariantly; null becomes "". For example "Heading
    /// 1" becomes "heading1", which is what Buscar compares against.
    /// </summary>
    private static string Normalizar(string s) =>
        (s ?? "").Replace(" ", "").ToLowerInvariant();

    /// <summary>
    /// Returns the id of the first style with the given type and normalized name, or null when
    /// there is no such style or it has no id.
    /// </summary>
    private static string Buscar(Styles styles, StyleValues tipo, string nombreNormalizado) =>
        styles.Elements<Style>().FirstOrDefault(
            s => s.Type?.Value == tipo && Normalizar(s.StyleName?.Val?.Value) == nombreNormalizado)
            ?.StyleId?.Value;

    /// <summary>
    /// El estilo de tabla del formato (despacho), si lo trae: el primero que no sea el
    /// predeterminado ni uno de los estilos vacíos de Word.
    /// </summary>
    private static string EstiloTablaDelFormato(Styles styles)
    {
        // Skips the default table style and the listed empty built-in names, and returns the first
        // remaining non-empty id, or null if none qualifies.
        return styles.Elements<Style>()
            .Where(s => s.Type?.Value == StyleValues.Table
                        && s.Default?.Value != true
                        && Normalizar(s.StyleName?.Val?.Value) is not
                            ("normaltable" or "tablenormal" or "nolist" or "tablasinformato"))
            .Select(s => s.StyleId?.Value)
            .FirstOrDefault(id => !string.IsNullOrEmpty(id));
    }

    /// <summary>
    /// Walks the basedOn chain from the given id and returns true as soon as any style in it
    /// defines table borders. The ten-step cap stops a circular chain from looping forever; a null
    /// or unknown id returns false.
    /// </summary>
    private static bool TieneBordes(Styles styles, string id)
    {
        Style estilo = styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == id);
        for (var vueltas = 0; estilo != null && vueltas < 10; vueltas++)
        {
            if (estilo.StyleTableProperties?.TableBorders != null)
            {
                return true;
            }
            var padre = estilo.BasedOn?.Val?.Value;
            estilo = padre == null ? null : styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == padre);
        }
        return false;
    }

    /// <summary>
    /// Builds new border elements on every call, because an OpenXML element can belong to only one
    /// parent and each table or style needs its own instances.
    /// </summary>
    private static TableBorders BordesFinos() => new(
            Borde<TopBorder>(), Borde<LeftBorder>(), Borde<BottomBorder>(), Borde<RightBorder>(),
            Borde<InsideHorizontalBorder>(), Borde<InsideVerticalBorder>());

    /// <summary>
    /// A single thin line in the shared colour, used for all six border edges.
    /// </summary>
    internal static T Borde<T>() where T : BorderType, new() => new()
    {
        Val = BorderValues.Single,
        Size = 4U,
        Space = 0U,
        Color = "A6A6A6",
    };

    /// <summary>
    /// Ids are compared case-insensitively against every existing style. For "Heading1" taken, the
    /// first candidate is "Heading1Analisis", then "Heading1Analisis2", "Heading1Analisis3", and so
    /// on until one is free. The style is renamed to the winning id before it is appended, and that
    /// id is returned.
    /// </summary>
    private static string Agregar(Styles styles, Style estilo)
    {
        var id = estilo.StyleId.Value;
        var usados = styles.Elements<Style>().Select(s => s.StyleId?.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidato = id;
        for (var i = 1; usados.Contains(candidato); i++)
        {
            candidato = id + "Analisis" + (i > 1 ? i.ToString(Cultura) : "");
        }
        estilo.StyleId = candidato;
        styles.AppendChild(estilo);
        return candidato;
    }

    private static Style EstiloTexto(string id, string nombre, string basadoEn, int prioridad,
        string color, string tamano, bool conservarConSiguiente, int nivel, string despues,
        string antes = null)
    {
        // Children are appended in schema order: keepNext and keepLines come before spacing, and
        // spacing before outlineLvl.
        var paragrafo = new StyleParagraphProperties();
        if (conservarConSiguiente)
        {
            paragrafo.Append(new KeepNext(), new KeepLines());
        }
        paragrafo.Append(new SpacingBetweenLines { Before = antes ?? "0", After = despues });
        // The title gets no outline level, so it is not treated as an outline heading the way the
        // two heading styles are.
        if (id != "Title")
        {
            paragrafo.Append(new OutlineLevel { Val = nivel });
        }
        // basedOn and next both point to Normal, so the paragraph after a heading falls back to
        // body text. The run properties add bold, the colour and a size in half-points, so "40" is
        // 20 pt.
        return new Style(
            new StyleName { Val = nombre },
            new BasedOn { Val = basadoEn },
            new NextParagraphStyle { Val = basadoEn },
            new UIPriority { Val = prioridad },
            new PrimaryStyle(),
            paragrafo,
            new StyleRunProperties(
                new Bold(),
                new Color { Val = color },
                new FontSize { Val = tamano },
                new FontSizeComplexScript { Val = tamano }))
        {
            Type = StyleValues.Paragraph,
            StyleId = id,
        };
    }

    /// <summary>
    /// The id "TableGrid" goes through Agregar, so it becomes "TableGridAnalisis" if another style
    /// already uses that id.
    /// </summary>
    private static Style EstiloTablaGenerico()
    {
        return new Style(
            new StyleName { Val = "Table Grid" },
            new UIPriority { Val = 39 },
            new StyleTableProperties(
                BordesFinos(),
                new TableCellMarginDefault(
                    new TopMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = 80, Type = TableWidthValues.Dxa },
                    new BottomMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin { Width = 80, Type = TableWidthValues.Dxa })))
        {
            Type = StyleValues.Table,
            StyleId = "TableGrid",
        };
    }

    /// <summary>Importe con separador de miles y dos decimales; el cero negativo se neutraliza.</summary>
    public static string Importe(decimal v)
    {
        // Rounds halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        // Reassigning the literal zero drops the sign a rounded value such as -0.004 can keep, so
        // it prints "0.00" instead of "-0.00". For example 1234567.891 prints "1,234,567.89".
        var r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
        if (r == 0m)
        {
            r = 0m;
        }
        return r.ToString("#,##0.00", Cultura);
    }

    /// <summary>Un motivo guardado como texto técnico, traducido a lenguaje legible.</summary>
    public static string MotivoLegible(string motivo)
    {
        // The text is cleaned first, so null gives "". A reason that does not look technical is
        // returned cleaned but otherwise untouched.
        var limpio = Limpiar(motivo);
        if (!MotivoTecnico.IsMatch(limpio))
        {
            return limpio;
        }
        return MotivoDeTiempo.IsMatch(limpio)
            ? "No se pudo consultar el portal a tiempo."
            : "Hubo un problema técnico al procesar esta información.";
    }

    /// <summary>
    /// Si un pendiente entra en el rango elegido. Un pendiente sin ejercicio cae
    /// siempre dentro; uno sin periodo, anual o de ajuste (0 o 13) se compara por año.
    /// </summary>
    public static bool PendienteDelRango(RangoMeses r, int? ejercicio, int? periodo)
    {
        // A pendiente without a year is always shown. Without a period, or with 0 or 13, only the
        // year is checked against the range years.
        if (ejercicio == null)
        {
            return true;
        }
        int anio = ejercicio.Value;
        if (periodo == null || periodo is 0 or 13)
        {
            return anio >= r.AnioDesde && anio <= r.AnioHasta;
        }
        // Year and month are packed as year*100+month so one comparison spans year boundaries.
        // With a range from 2023-11 to 2024-02, period 1 of 2024 gives 202401, which lies between
        // 202311 and 202402, so it is included.
        var indice = anio * 100 + periodo.Value;
        return indice >= r.AnioDesde * 100 + r.MesDesde
               && indice <= r.AnioHasta * 100 + r.MesHasta;
    }

    /// <summary>
    /// A null year gives an empty text; a null or 0 period gives "Anual" plus the year; any other
    /// period, including 13, is named by NombresPendiente.Periodo.
    /// </summary>
    public static string PeriodoPendiente(int? ejercicio, int? periodo) =>
        ejercicio == null
            ? ""
            : periodo is null or 0
                ? $"Anual {ejercicio}"
                : NombresPendiente.Periodo(ejercicio, periodo);

    /// <summary>
    /// Periodo de una declaración como "año-mes": 13 es el ajuste al cierre y 0 el anual.
    /// Lo demás se deja tal cual.
    /// </summary>
    public static string PeriodoDeclaracion(string periodo)
    {
        // Only "year-month" strings with two integer parts are translated: "2024-13" gives "Ajuste
        // al cierre 2024" and "2024-0" gives "Anual 2024". "2024-05" or any malformed text is
        // returned unchanged.
        var partes = periodo.Split('-');
        if (partes.Length != 2 || !int.TryParse(partes[0], out var year) || !int.TryParse(partes[1], out var mes))
        {
            return periodo;
        }
        return mes switch
        {
            13 => $"Ajuste al cierre {year}",
            0 => $"Anual {year}",
            _ => periodo,
        };
    }

    /// <summary>
    /// Unknown status codes are shown as they came.
    /// </summary>
    public static string EstadoCruceLegible(string codigo) => codigo switch
    {
        "liquidado" => "Liquidado",
        "liquidado_parcial" => "Liquidado parcial",
        "solo_provisionado" => "Solo provisionado",
        "sin_poliza" => "Sin póliza",
        _ => codigo,
    };

    /// <summary>
    /// Matched case-insensitively and turned into the masculine form; any other value, including
    /// null, passes through.
    /// </summary>
    public static string SentidoLegible(string sentido) =>
        string.Equals(sentido, "Emitida", StringComparison.OrdinalIgnoreCase)
            ? "Emitido"
            : string.Equals(sentido, "Recibida", StringComparison.OrdinalIgnoreCase)
                ? "Recibido"
                : sentido;

    /// <summary>
    /// Single-letter CFDI type codes, matched case-sensitively; anything else is returned
    /// unchanged.
    /// </summary>
    public static string TipoCfdiLegible(string tipo) => tipo switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        "N" => "Nómina",
        "T" => "Traslado",
        _ => tipo,
    };

    // El contenido se pega al capturar y puede traer tabuladores, saltos de línea y
    // caracteres de control: los primeros quedan como espacio y los de control se quitan.
    private static string Limpiar(string texto)
    {
        // Null or empty input gives "", so callers can always use Length on the result.
        if (string.IsNullOrEmpty(texto))
        {
            return "";
        }
        var sb = new StringBuilder(texto.Length);
        foreach (var ch in texto)
        {
            // Tabs and line breaks each become one space, so "a\tb" becomes "a b".
            if (ch == '\t' || ch == '\n' || ch == '\r')
            {
                sb.Append(' ');
            }
            else if (char.IsSurrogate(ch) || (ch >= ' ' && ch != '\uFFFE' && ch != '\uFFFF'))
            {
                // Surrogate halves are kept so characters outside the basic plane survive. Control
                // characters below the space and the two noncharacters, which XML 1.0 does not
                // allow in text, are dropped. The result is trimmed.
                sb.Append(ch);
            }
        }
        return sb.ToString().Trim();
    }

    // Cuenta del hallazgo "por qué": código, nombre o la cuenta de cuadre.
    private static string CuentaHallazgo(HallazgoContable h)
    {
        // A null code gives an empty cell. The cuadre marker shows its name or a fixed label.
        // Other codes are joined with their cleaned name and trimmed, so a missing name leaves
        // only the code.
        if (h.CuentaCodigo == null)
        {
            return "";
        }
        if (h.CuentaCodigo == "_CUADRE")
        {
            return string.IsNullOrWhiteSpace(h.CuentaNombre) ? "Cuenta de cuadre" : Limpiar(h.CuentaNombre);
        }
        return (h.CuentaCodigo + " " + Limpiar(h.CuentaNombre)).Trim();
    }

    /// <summary>
    /// A null summary adds no row at all. Otherwise only keys with unreviewed items in the period
    /// are listed, for example "Emisor: 3 sin revisar; Uso: 1 sin revisar", with a fixed sentence
    /// when there are none.
    /// </summary>
    private static void AgregarValidaciones(List<Fila> filas, string titulo, ResumenValidacionesMcp r)
    {
        if (r == null)
        {
            return;
        }
        List<ClaveValidacionMcp> cambios = r.Claves.Where(k => k.SinRevisarPeriodo > 0).ToList();
        var detalle = cambios.Count == 0
            ? "Sin hallazgos por revisar en el periodo."
            : string.Join("; ", cambios.Select(k => $"{k.Nombre}: {k.SinRevisarPeriodo} sin revisar"));
        filas.Add(new Fila(new[] { titulo, Limpiar(detalle), "XML" }));
    }

    /// <summary>
    /// Peso is a relative width weight turned into twips and percentages by Tabla; Derecha
    /// right-aligns the column's cells.
    /// </summary>
    private sealed record Col(string Titulo, double Peso, bool Derecha = false);

    /// <summary>
    /// Cells are matched to columns by position. Tabla leaves a column blank when the row has fewer
    /// cells and ignores any extra ones. Negrita bolds the whole row.
    /// </summary>
    private sealed record Fila(IReadOnlyList<string> Celdas, bool Negrita = false);

    private sealed partial class Constructor
    {
        /// <summary>
        /// _c accumulates the elements in document order; Armar returns that same list, so a second
        /// call on one instance would append every section again.
        /// </summary>
        private DatosAnalisisWord d;
        private Estilos e;
        private readonly List<OpenXmlElement> _c;

        public Constructor(DatosAnalisisWord d, Estilos e)
        {
            this.d = d;
            this.e = e;
            _c = new();
        }

        public List<OpenXmlElement> Armar()
        {
            // The call order here is the section order of the document and matches the numbers in
            // the Titulo constants.
            Portada();
            Resumen();
            SituacionFiscal();
            Estados();
            Razones();
            Calidad();
            Ajustes();
            Preguntas();
            return _c;
        }

        private void Portada()
        {
            _c.Add(Parrafo(e.Title, "Análisis financiero"));
            _c.Add(Parrafo(e.Normal, "Empresa: " + d.EmpresaNombre));
            _c.Add(Parrafo(e.Normal, "RFC: " + d.EmpresaRfc));
            _c.Add(Parrafo(e.Normal, "Periodo: " + d.Rango.DesdeTexto + " a " + d.Rango.HastaTexto));
            // The basis shown prefers the explicit value, then the one the statements used, then
            // the revision's; the line is omitted when all are blank.
            var baseUsada = d.BaseContable ?? d.Estados?.BaseUsada ?? d.Revision?.BaseUsada;
            if (!string.IsNullOrWhiteSpace(baseUsada))
            {
                _c.Add(Parrafo(e.Normal, "Base contable: " + baseUsada));
            }
            if (!string.IsNullOrWhiteSpace(d.AvisoCifrasCambiadas))
            {
                // The changed-figures warning is cleaned and printed in bold right after the
                // period line.
                _c.Add(Parrafo(e.Normal, Limpiar(d.AvisoCifrasCambiadas), negrita: true));
            }
            _c.Add(Parrafo(e.Normal, Leyenda, cursiva: true));
        }

        private void SituacionFiscal()
        {
            _c.Add(Parrafo(e.Heading1, TituloSituacionFiscal));
            // The section's narrative paragraphs come before its table.
            Narrativa(d.Narrativa.SituacionFiscal);
            // Una sola tabla con lo guardado de cada concepto y su fuente.
            SituacionFiscalMcp sf = d.Situacion;
            // Without fiscal data the section keeps its heading and narrative but gets only this
            // sentence: no table, no 69-B detail and no pendientes.
            if (sf == null)
            {
                _c.Add(Parrafo(e.Normal, "No se incluyó la situación fiscal en este análisis."));
                return;
            }

            var filas = new List<Fila>();
            ConstanciaSituacionMcp constancia = sf.Constancia;
            if (constancia != null)
            {
                // Regime descriptions are joined with "; " into the Detalle cell, with a fixed
                // phrase when none were read.
                var regimenes = constancia.Datos.Regimenes.Count == 0
                    ? "sin regímenes leídos"
                    : string.Join("; ", constancia.Datos.Regimenes.Select(r => r.Descripcion));
                filas.Add(new Fila(new[]
                {
                    "Constancia de situación fiscal",
                    $"Obtenida el {constancia.ObtenidaUtc:yyyy-MM-dd}. Regímenes: {regimenes}. Obligaciones registradas: {constancia.Datos.Obligaciones.Count}.",
                    "SAT",
                }));
            }
            else
            {
                filas.Add(new Fila(new[] { "Constancia de situación fiscal", "No hay constancia guardada.", "SAT" }));
            }
            foreach (OpinionSituacionMcp opinion in sf.Opiniones)
            {
                // When an opinion is missing, its message is shown. Otherwise the row shows the
                // sense, the date and, when known, whether it is in force; a null Vigente adds
                // nothing.
                var texto = !opinion.Hay
                    ? opinion.Mensaje
                    : $"{opinion.Sentido ?? "Sin sentido"}; fecha {opinion.Fecha:yyyy-MM-dd}" +
                      (opinion.Vigente == null ? "" : opinion.Vigente.Value ? "; vigente" : "; no vigente");
                filas.Add(new Fila(new[]
                {
                    "Opinión de cumplimiento (" + opinion.Institucion + ")",
                    Limpiar(texto),
                    opinion.Institucion.ToUpperInvariant().Contains("IMSS") ? "IMSS" : "SAT",
                }));
            }
            filas.Add(new Fila(new[]
            {
                "Declaraciones presentadas",
                $"{sf.DeclaracionesPresentadas.Count} periodo(s) con declaración presentada en {sf.Desde} a {sf.Hasta}.",
                "SAT",
            }));
            // Missing periods are listed through PeriodoDeclaracion with their status, and a
            // marker is appended when the list was shortened upstream.
            var faltan = sf.DeclaracionesFaltantes.Count == 0
                ? "Ningún periodo sin declaración."
                : string.Join("; ", sf.DeclaracionesFaltantes.Select(
                      p => PeriodoDeclaracion(p.Periodo) + " (" + p.Estado + ")")) +
                  (sf.DeclaracionesRecortadas ? " (lista recortada)" : "");
            filas.Add(new Fila(new[] { "Declaraciones por presentar o sin evidencia", Limpiar(faltan), "SAT" }));
            foreach (var aviso in sf.AvisosDeclaraciones)
            {
                filas.Add(new Fila(new[] { "Aviso de declaraciones", Limpiar(aviso), "SAT" }));
            }
            // This row only counts the 69-B suppliers; the detail table below is added only when
            // there is at least one.
            filas.Add(new Fila(new[]
            {
                "Proveedores en lista 69-B (EFOS)",
                sf.Efos.Proveedores.Count == 0
                    ? "Ninguno."
                    : $"{sf.Efos.Proveedores.Count} proveedor(es); detalle abajo.",
                "SAT, XML recibidos",
            }));
            AgregarValidaciones(filas, "Validaciones de CFDI recibidos", sf.ValidacionesRecibidas);
            AgregarValidaciones(filas, "Validaciones de CFDI emitidos", sf.ValidacionesEmitidas);
            filas.Add(new Fila(new[]
            {
                "Pendientes abiertos",
                $"{sf.PendientesAbiertos}",
                "Control Agent (SAT, IMSS, XML)",
            }));
            // Weights 3, 6 and 2 give the detail column a little over half of the width.
            _c.Add(Tabla(new[]
            {
                new Col("Concepto", 3),
                new Col("Detalle", 6),
                new Col("Fuente", 2),
            }, filas));
            _c.Add(Fuente($"Fuente: SAT, IMSS, XML descargados y registros de Control Agent, con corte al {sf.Hoy:yyyy-MM-dd}."));

            // One row per supplier, with invoice count and total right-aligned; the total uses
            // Importe.
            if (sf.Efos.Proveedores.Count > 0)
            {
                _c.Add(Parrafo(e.Heading2, "Proveedores en la lista 69-B"));
                _c.Add(Tabla(new[]
                {
                    new Col("RFC", 2),
                    new Col("Nombre", 4),
                    new Col("Situación", 2),
                    new Col("CFDI", 1, true),
                    new Col("Total MXN", 2, true),
                }, sf.Efos.Proveedores.Select(p => new Fila(new[]
                {
                    p.Rfc,
                    Limpiar(p.Nombre),
                    p.Situacion,
                    p.Facturas.ToString(Cultura),
                    Importe(p.TotalMxn),
                }))));
                _c.Add(Fuente("Fuente: lista 69-B del SAT cruzada con los XML recibidos."));
            }

            // Los pendientes abiertos, con tipo, severidad, periodo y motivo.
            // Decisión: se tabulan los del rango y los sin periodo; si en otros periodos hay
            // más, se cuentan aparte para no llenar el Word.
            var delRango = sf.Pendientes
                .Where(p => PendienteDelRango(d.Rango, p.Ejercicio, p.Periodo))
                .ToList();
            // Open pendientes not listed in the table are counted from the overall total. For
            // example, 30 open with 22 in range gives 8 from other periods; the floor of zero
            // keeps the count from going negative.
            var enOtros = Math.Max(0, sf.PendientesAbiertos - delRango.Count);
            // The subsection appears when either count is positive, so out-of-range pendientes are
            // still reported even when none are in range.
            if (delRango.Count > 0 || enOtros > 0)
            {
                _c.Add(Parrafo(e.Heading2, "Pendientes abiertos"));
                if (delRango.Count == 0)
                {
                    _c.Add(Parrafo(e.Normal, "No hay pendientes abiertos del periodo ni sin periodo."));
                }
                else
                {
                    // At most 25 rows are tabulated; with 40 in range, 25 rows are listed and a
                    // last row says "y 15 más".
                    const int Max = 25;
                    var filasPend = delRango.Take(Max).Select(p => new Fila(new[]
                    {
                        NombresPendiente.Tipo(p.Tipo),
                        p.Severidad.ToString(),
                        PeriodoPendiente(p.Ejercicio, p.Periodo),
                        MotivoLegible(p.Motivo),
                    })).ToList();
                    if (delRango.Count > Max)
                    {
                        filasPend.Add(new Fila(new[] { "", "", "", $"y {delRango.Count - Max} más" }));
                    }
                    _c.Add(Tabla(new[]
                    {
                        new Col("Tipo", 2),
                        new Col("Severidad", 1),
                        new Col("Periodo", 1),
                        new Col("Motivo", 6),
                    }, filasPend));
                    _c.Add(Fuente("Fuente: pendientes de Control Agent (SAT, IMSS, XML)."));
                }
                // Singular and plural are worded separately for one versus several pendientes.
                if (enOtros > 0)
                {
                    _c.Add(Parrafo(e.Normal,
                        enOtros == 1
                            ? "Hay 1 pendiente abierto de otro periodo."
                            : $"Hay {enOtros} pendientes abiertos de otros periodos."));
                }
            }
        }

        private void Estados()
        {
            _c.Add(Parrafo(e.Heading1, TituloEstados));
            Narrativa(d.Narrativa.EstadosFinancieros);
            ResultadoEstadosFinancieros est = d.Estados;
            // Two fallbacks: no statements included at all, or a result without figures or
            // balance, which shows its message or its status name.
            if (est == null)
            {
                _c.Add(Parrafo(e.Normal, "No se incluyeron estados financieros en este análisis."));
                return;
            }
            if (!est.TieneCifras || est.Balance == null)
            {
                _c.Add(Parrafo(e.Normal,
                    "No hay estados financieros disponibles: " + Limpiar(est.Mensaje ?? est.Estado.ToString())));
                return;
            }

            // A comparative range switches every statement table from two columns to five:
            // current, comparative, difference and percentage.
            RangoMeses? compRango = est.Comparativo;
            // The same source line is written under the balance and each income statement table.
            var fuente = $"Fuente: {FuenteContabilidad} (CONTPAQi, base {est.BaseUsada}).";
            _c.Add(Parrafo(e.Heading2, "Balance general al " + est.Rango.HastaTexto));
            _c.Add(Tabla(
                ColumnasCifras("Concepto", compRango != null,
                    "Al " + est.Rango.HastaTexto,
                    compRango == null ? "" : "Al " + compRango.Value.HastaTexto),
                FilasEstado(est.Balance.Secciones, est.Balance.Totales)));
            _c.Add(Fuente(fuente));

            // Header for the comparative column of the period statement; empty when there is no
            // comparison, in which case that column is not built.
            var comp = compRango == null ? "" : $"Comparativo ({compRango.Value.DesdeTexto} a {compRango.Value.HastaTexto})";
            // Each income statement is optional and is skipped silently when absent.
            if (est.ResultadosPeriodo != null)
            {
                _c.Add(Parrafo(e.Heading2, "Estado de resultados del periodo " + est.Rango.DesdeTexto + " a " + est.Rango.HastaTexto));
                _c.Add(Tabla(
                    ColumnasCifras("Concepto", compRango != null, "Periodo", comp),
                    FilasEstado(est.ResultadosPeriodo.Secciones, est.ResultadosPeriodo.Totales,
                        "Utilidad (pérdida) del periodo")));
                _c.Add(Fuente(fuente));
            }
            if (est.ResultadosAcumulado != null)
            {
                _c.Add(Parrafo(e.Heading2, "Estado de resultados acumulado al " + est.Rango.HastaTexto));
                _c.Add(Tabla(
                    ColumnasCifras("Concepto", compRango != null,
                        "Acumulado a " + est.Rango.HastaTexto,
                        compRango == null ? "" : "Acumulado a " + compRango.Value.HastaTexto),
                    FilasEstado(est.ResultadosAcumulado.Secciones, est.ResultadosAcumulado.Totales,
                        "Utilidad (pérdida) acumulada del ejercicio")));
                _c.Add(Fuente(fuente));
            }
        }

        // El total de utilidad del periodo y el del acumulado son el mismo concepto para
        // dos estados distintos. En la tabla eso no se nota —cada estado va en la suya—, pero
        // un revisor que saltó al Word por una tarjeta ve dos filas "Utilidad (pérdida) del
        // ejercicio" sin poder decir cuál es del periodo y cuál del acumulado. Se precisa el
        // título al renderizar; el de utilidad es clave intermedia fija, no etiqueta
        // configurable.
        private static IEnumerable<Fila> FilasEstado(
            IReadOnlyList<SeccionFinanciera> secciones, IReadOnlyList<TotalFinanciero> totales,
            string tituloUtilidad = null)
        {
            // Rows are produced lazily and consumed when Tabla iterates them. Each section yields
            // a bold title row, one row per account with code and name separated by two spaces,
            // and a bold total row; the overall totals follow.
            foreach (var s in secciones)
            {
                yield return new Fila(new[] { s.Titulo, "", "", "", "" }, Negrita: true);
                foreach (var r in s.Renglones)
                {
                    yield return CifraFila(r.Codigo + "  " + Limpiar(r.Nombre), r.Importe);
                }
                yield return CifraFila("Total " + s.Titulo.ToLowerInvariant(), s.Total, negrita: true);
            }
            foreach (var t in totales)
            {
                // Only the total whose key is "utilidad" is renamed, and only when a title is
                // passed; the balance call passes none and keeps the stored titles.
                var concepto = t.Clave == "utilidad" && tituloUtilidad != null ? tituloUtilidad : t.Titulo;
                yield return CifraFila(concepto, t.Importe, negrita: true);
            }
        }

        /// <summary>
        /// A missing value prints "No aplica:" with the cleaned reason. Otherwise percentages get "
        /// %", days one decimal and the word días, and any other non-blank unit is appended after a
        /// space; for example 45 días prints "45.0 días".
        /// </summary>
        private static string Razon(ValorRazon v, string unidad)
        {
            if (v.Valor == null)
            {
                return "No aplica: " + Limpiar(v.Motivo ?? "sin motivo");
            }
            decimal x = v.Valor.Value;
            return unidad switch
            {
                "porcentaje" => x.ToString("#,##0.00", Cultura) + " %",
                "días" or "dias" => x.ToString("#,##0.0", Cultura) + " días",
                _ => x.ToString("#,##0.00", Cultura) + (string.IsNullOrWhiteSpace(unidad) ? "" : " " + unidad),
            };
        }

        // Lo que el contador no ha registrado, y las notas que dejó, nunca entran a los
        // estados financieros; van aquí, separados por clave.
        private void Ajustes()
        {
            _c.Add(Parrafo(e.Heading1, TituloAjustes));
            Narrativa(d.Narrativa.AjustesYNotas);

            // With neither adjustments nor notes the section ends with one sentence after its
            // narrative.
            if (d.Ajustes.Count == 0 && d.Notas.Count == 0)
            {
                _c.Add(Parrafo(e.Normal, "No hay ajustes propuestos ni notas del contador."));
                return;
            }

            if (d.Ajustes.Count > 0)
            {
                _c.Add(Parrafo(e.Heading2, "Ajustes propuestos por el contador"));
                _c.Add(Parrafo(e.Normal,
                    "Los siguientes ajustes no están registrados en la contabilidad: son una propuesta del contador. Los estados financieros de este documento no los incluyen."));
                var filasAjustes = new List<Fila>();
                // Adjustments are numbered from 1. Only the first line of each one shows the
                // number and the motive, so multi-line entries read as one group; zero debits or
                // credits are left blank.
                var numero = 0;
                foreach (AjustePropuesto a in d.Ajustes)
                {
                    numero++;
                    var primera = true;
                    foreach (var linea in a.Lineas)
                    {
                        filasAjustes.Add(new Fila(new[]
                        {
                            primera ? numero.ToString(Cultura) : "",
                            linea.CuentaCodigo,
                            Limpiar(linea.CuentaNombre),
                            linea.Cargo == 0m ? "" : Importe(linea.Cargo),
                            linea.Abono == 0m ? "" : Importe(linea.Abono),
                            primera ? Limpiar(a.Motivo) : "",
                        }));
                        primera = false;
                    }
                }
                _c.Add(Tabla(new[]
                {
                    new Col("Ajuste", 1),
                    new Col("Cuenta", 2),
                    new Col("Nombre", 3),
                    new Col("Cargo", 2, true),
                    new Col("Abono", 2, true),
                    new Col("Motivo", 4),
                }, filasAjustes));
                _c.Add(Fuente("Fuente: " + EtiquetaAjustesPropuestos.ToLowerInvariant() + "."));

                _c.Add(Parrafo(e.Heading2, "Efecto si se registraran"));
                var filasEfecto = new List<Fila>();
                // The counter is reset so the effect table uses the same numbering as the lines
                // table.
                numero = 0;
                foreach (AjustePropuesto a in d.Ajustes)
                {
                    numero++;
                    filasEfecto.Add(new Fila(new[]
                    {
                        $"Ajuste {numero}", Importe(a.EfectoUtilidad), Importe(a.EfectoCapital),
                    }));
                }
                // The bold total row sums the effects of all adjustments.
                filasEfecto.Add(new Fila(new[]
                {
                    "Total", Importe(d.Ajustes.Sum(a => a.EfectoUtilidad)),
                    Importe(d.Ajustes.Sum(a => a.EfectoCapital)),
                }, Negrita: true));
                _c.Add(Tabla(new[]
                {
                    new Col("Ajuste", 3),
                    new Col("Efecto en utilidad", 3, true),
                    new Col("Efecto en capital contable", 3, true),
                }, filasEfecto));
                _c.Add(Fuente("Fuente: cálculo de Control Agent sobre los ajustes propuestos por el contador; efecto si se registraran, sin modificar los estados."));
            }

            if (d.Notas.Count > 0)
            {
                _c.Add(Parrafo(e.Heading2, "Notas del contador"));
                // Each note is shown with its cleaned reference and text, and the fixed label as
                // its source.
                _c.Add(Tabla(new[]
                {
                    new Col("Referencia", 3),
                    new Col("Nota", 7),
                    new Col("Fuente", 2),
                }, d.Notas.Select(n => new Fila(new[]
                {
                    Limpiar(n.Referencia), Limpiar(n.Texto), EtiquetaDichoPorContador,
                })).ToList()));
                _c.Add(Fuente("Fuente: " + EtiquetaDichoPorContador.ToLowerInvariant() + "."));
            }
        }

        // Las preguntas van como lista numerada, nunca tabulares.
        private void Preguntas()
        {
            _c.Add(Parrafo(e.Heading1, TituloPreguntas));
            // Questions are cleaned and empty ones dropped before numbering, so the numbers have
            // no gaps. The numbers are plain text, not Word list numbering.
            List<string> preguntas = d.Narrativa.Preguntas.Select(Limpiar).Where(p => p.Length > 0).ToList();
            if (preguntas.Count == 0)
            {
                _c.Add(Parrafo(e.Normal, "No hay preguntas abiertas."));
            }
            else
            {
                for (var i = 0; i < preguntas.Count; i++)
                {
                    _c.Add(Parrafo(e.Normal, $"{i + 1}. {preguntas[i]}"));
                }
            }
        }

        /// <summary>
        /// Cada renglón de la narrativa es un párrafo propio; los renglones vacíos se
        /// omiten (16.3 decisión 9).
        /// </summary>
        private void Narrativa(string texto)
        {
            // Null, empty or blank narratives add nothing.
            if (string.IsNullOrWhiteSpace(texto))
            {
                return;
            }
            // CRLF and lone CR are turned into LF first, so every line ending style splits into
            // the same lines.
            var normalizado = texto.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var renglon in normalizado.Split('\n'))
            {
                var limpio = Limpiar(renglon);
                if (limpio.Length > 0)
                {
                    _c.Add(Parrafo(e.Normal, limpio));
                }
            }
        }

        /// <summary>
        /// With a comparison there are five columns, otherwise two. CifraFila always builds five
        /// cells, and the extra ones are ignored when there are only two columns.
        /// </summary>
        private static Col[] ColumnasCifras(string primera, bool conComparativo, string actual, string comparativo) =>
            conComparativo
                ? new[]
                {
                    new Col(primera, 4.4),
                    new Col(actual, 2.2, true),
                    new Col(comparativo, 2.2, true),
                    new Col("Diferencia", 2.2, true),
                    new Col("%", 1.8, true),
                }
                : new[] { new Col(primera, 6), new Col(actual, 2.5, true) };

        /// <summary>
        /// Thin instance wrapper that forwards to CifraFila without bold.
        /// </summary>
        private Fila FilaCifra(string concepto, Cifra c) => CifraFila(concepto, c);

        // Estática: no usa estado de instancia (CA1822); comparte la lógica del método de
        // instancia.
        private static Fila CifraFila(string concepto, Cifra c, bool negrita = false) => new(new[]
        {
            concepto,
            Importe(c.Actual),
            c.Comparativo == null ? "" : Importe(c.Comparativo.Value),
            c.Diferencia == null ? "" : Importe(c.Diferencia.Value),
            c.PorcentajeDiferencia == null ? "n/a" : c.PorcentajeDiferencia.Value.ToString("#,##0.00", Cultura) + " %",
        }, negrita);

        /// <summary>
        /// Every paragraph carries an explicit style id. Empty text passes no run, leaving a
        /// paragraph with only its properties.
        /// </summary>
        private Paragraph Parrafo(string estilo, string texto, bool negrita = false, bool cursiva = false) =>
            new(new ParagraphProperties(new ParagraphStyleId { Val = estilo }),
                texto.Length > 0 ? Corrida(texto, negrita, cursiva) : null);

        /// <summary>
        /// Source lines are small grey italics on the resolved Normal style, with extra space after
        /// them; "16" is in half-points, so 8 pt.
        /// </summary>
        private Paragraph Fuente(string texto) =>
            new(
                new ParagraphProperties(
                    new ParagraphStyleId { Val = this.e.Normal },
                    new SpacingBetweenLines { Before = "40", After = "200" }),
                Corrida(texto, false, cursiva: true, color: "595959", tamano: "16"));

        /// <summary>
        /// Run properties are added only when some formatting is requested. Preserve keeps leading,
        /// trailing and repeated spaces, such as the double space between account code and name.
        /// </summary>
        private static Run Corrida(string texto, bool negrita, bool cursiva, string color = null, string tamano = null)
        {
            var r = new Run();
            if (negrita || cursiva || color != null || tamano != null)
            {
                var props = new RunProperties();
                if (negrita) { props.Append(new Bold()); }
                if (cursiva) { props.Append(new Italic()); }
                if (color != null) { props.Append(new Color { Val = color }); }
                if (tamano != null) { props.Append(new FontSize { Val = tamano }); }
                r.Append(props);
            }
            r.Append(new Text(texto) { Space = SpaceProcessingModeValues.Preserve });
            return r;
        }

        private Table Tabla(IReadOnlyList<Col> columnas, IEnumerable<Fila> filas)
        {
            // The weight sum is the denominator that turns each column's weight into a share of
            // the grid width.
            var total = columnas.Sum(c => c.Peso);
            var propiedades = new TableProperties(
                new TableStyle { Val = e.Tabla },
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct });
            // Si el estilo de tabla no trae bordes, los bordes finos van en la propia tabla.
            if (e.TablaSinBordes)
            {
                propiedades.Append(BordesFinos());
            }
            // Enables first-row formatting and horizontal banding from the table style, and turns
            // vertical banding off.
            propiedades.Append(new TableLook
            {
                Val = "0420",
                FirstRow = true,
                LastRow = false,
                FirstColumn = false,
                LastColumn = false,
                NoHorizontalBand = false,
                NoVerticalBand = true,
            });
            var table = new Table(propiedades);
            // Each grid column gets its share of 9000 twips, but never less than the header's
            // minimum. With weights 3, 6 and 2: 2454, 4909 and 1636; "Concepto" needs 1000, so
            // 2454 stays.
            var anchos = columnas.Select(c => Math.Max((int)(9000 * c.Peso / total), AnchoMinimo(c.Titulo))).ToList();
            // Used below to express each cell width as a share of 5000, the full-width value of
            // the pct unit. In the example above the sum is 8999, so the first cell gets
            // 5000*2454/8999, truncated to 1363.
            var sumaAnchos = anchos.Sum();
            var grid = new TableGrid();
            foreach (var w in anchos)
            {
                grid.Append(new GridColumn { Width = w.ToString(Cultura) });
            }
            table.Append(grid);

            // The header row repeats on every page, and no row may split across a page break.
            var header = new TableRow(new TableRowProperties(new CantSplit(), new TableHeader()));
            for (var i = 0; i < columnas.Count; i++)
            {
                header.Append(Celda(i, columnas[i].Titulo, negrita: true, encabezado: true));
            }
            table.Append(header);

            foreach (var f in filas)
            {
                var row = new TableRow(new TableRowProperties(new CantSplit()));
                for (var i = 0; i < columnas.Count; i++)
                {
                    // Each cell is cleaned again here, so texts that were not cleaned upstream are
                    // still safe for the XML.
                    row.Append(Celda(i, i < f.Celdas.Count ? Limpiar(f.Celdas[i]) : "", f.Negrita, false));
                }
                table.Append(row);
            }
            return table;

            // Local function capturing the columns and the computed widths, so header and body
            // cells share the same alignment and width logic.
            TableCell Celda(int indice, string texto, bool negrita, bool encabezado)
            {
                var col = columnas[indice];
                // The justification element is added only for right-aligned columns; the cell text
                // is 9 pt, bold for headers and bold rows.
                var parrafo = new Paragraph(
                    new ParagraphProperties(
                        // Word no siempre hereda el estilo Normal en celdas
                        // nuevas y queda toda la tabla a Calibri: forzarlo
                        // por celda hace la tipografía determinista.
                        new ParagraphStyleId { Val = this.e.Normal },
                        new SpacingBetweenLines { Before = "0", After = "0" },
                        col.Derecha ? new Justification { Val = JustificationValues.Right } : null!),
                    texto.Length > 0 ? Corrida(texto, negrita || encabezado, false, tamano: "18") : null);
                var props = new TableCellProperties(
                        new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = ((int)(5000d * anchos[indice] / sumaAnchos)).ToString(Cultura) });
                if (encabezado)
                {
                    // Header cells get a light fill as well as bold text.
                    props.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F2F2F2" });
                }
                return new TableCell(props, parrafo);
            }
        }

        /// <summary>
        /// The longest word of the title times 105 plus 160, so headers are not broken mid-word.
        /// "Diferencia" gives 10*105+160 = 1210; an empty title gives 160.
        /// </summary>
        private static int AnchoMinimo(string titulo) =>
            titulo.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Length).DefaultIfEmpty(0).Max() * 105 + 160;

    }
}
