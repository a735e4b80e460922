using System.IO.Compression;
using System.Xml;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Word;

/// <summary>El Word con formato personalizado que desde ahora llena el análisis: un solo archivo en <c>configuracion/formato-analisis.docx</c>.</summary>
public sealed class FormatoAnalisisDespacho
{
    /// <summary>Tamaño máximo: 10 MB.</summary>
    public const long TamanoMaximo = 10 * 1024 * 1024;

    public const string NombreArchivo = "formato-analisis.docx";

    public const string Carpeta = "configuracion";

    public const string MensajeTamano = "El archivo pesa más de 10 MB. Reduce las imágenes o el tamaño del archivo e inténtalo de nuevo.";

    /// <summary>Límite de caracteres por parte XML del documento, para abrir formatos grandes que el límite por defecto rechaza.</summary>
    public const long MaximoCaracteresPorParte = 10_000_000;

    /// <summary>Tope de los bytes descomprimidos de un .docx, contra un archivo que se descomprime de más (bomba de descompresión).</summary>
    public const long MaximoDescomprimido = 200L * 1024 * 1024;

    public const string TipoContenido = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    /// <summary>
    /// Estas instancias solo se consultan para existir y servir los bytes crudos, nunca se interpretan, así que aquí se les puede poner el mismo límite holgado que Office. No aplica acá la pelea que justificó el tope chico del corpus: aquello era cientos de miles de XML, estos son un puñado de archivos.
    /// </summary>
    public static OpenSettings OpcionesApertura()
        => new() { MaxCharactersInPart = MaximoCaracteresPorParte };

    private readonly string _raiz;

    public FormatoAnalisisDespacho(string raiz)
    {
        // The root is resolved once, so RutaArchivo does not shift if the process's current
        // directory changes later.
        _raiz = Path.GetFullPath(raiz);
    }

    public string RutaArchivo => Path.Combine(_raiz, Carpeta, NombreArchivo);

    /// <summary>Información del Word actual, o <c>null</c> si no hay uno (en ese caso el análisis usa el de siempre).</summary>
    public InfoFormatoAnalisis? Info()
    {
        var ruta = RutaArchivo;
        if (!File.Exists(ruta))
            return null;

        var info = new FileInfo(ruta);
        return new InfoFormatoAnalisis(info.LastWriteTimeUtc, info.Length);
    }

    /// <summary>Los bytes del Word actual, o <c>null</c> si no hay uno. Lo usa el generador del análisis.</summary>
    public async Task<byte[]?> LeerAsync(CancellationToken ct)
    {
        var ruta = RutaArchivo;
        return File.Exists(ruta) ? await File.ReadAllBytesAsync(ruta, ct) : null;
    }

    /// <summary>
    /// Guarda el archivo. Valida primero y escribe a un temporal que solo reemplaza al definitivo si todo sale bien, así un archivo dañado nunca queda en su lugar.
    /// </summary>
    public async Task<string?> GuardarAsync(string nombreOriginal, byte[] contenido, CancellationToken ct)
    {
        var error = Validar(nombreOriginal, contenido);
        if (error is not null)
            return error;

        var ruta = RutaArchivo;
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);

        // The random suffix keeps two concurrent uploads from writing to the same temporary file.
        var temporal = ruta + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            await File.WriteAllBytesAsync(temporal, contenido, ct);
            // File.Move with overwrite swaps the final file in one step, so a reader of
            // RutaArchivo sees either the old template or the new one. The temporary file sits in
            // the same folder, which keeps the move on one volume.
            File.Move(temporal, ruta, overwrite: true);

            return null;
        }
        finally
        {
            // This also runs after a successful move, when the temporary file is already gone. On
            // failure or cancellation it removes the partial copy, so only the final file is left
            // behind.
            if (File.Exists(temporal))
                File.Delete(temporal);
        }
    }

    public bool Quitar()
    {
        var ruta = RutaArchivo;
        // Returns false when there is no template, so the caller can tell that nothing was
        // removed.
        if (!File.Exists(ruta))
            return false;

        File.Delete(ruta);
        return true;
    }

    /// <summary>
    /// Valida que el archivo sirva como formato del análisis. Revisa extensión, tamaño, que sea un Word de verdad, que no traiga macros ni cosas de más, y que el generador lo acepte de base: no nos sirve un Word que abra pero luego reviente al generar el análisis.
    /// Devuelve el mensaje del error, o <c>null</c> si todo está en orden.
    /// </summary>
    public static string? Validar(string? nombreOriginal, byte[] contenido)
    {
        // A null name gives an empty extension, which then fails the .docx check. The .docm check
        // comes first so that case gets its own message.
        var extension = Path.GetExtension(nombreOriginal ?? "");

        if (string.Equals(extension, ".docm", StringComparison.OrdinalIgnoreCase))
            return "Ese archivo es .docm, un Word con macros. Guarda una copia como .docx sin macros y súbela de nuevo.";

        if (!string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase))
            return "Sube un archivo .docx de Word.";

        // Empty and oversized files are rejected before anything tries to open them.
        if (contenido.Length == 0)
            return "El archivo está vacío.";

        if (contenido.Length > TamanoMaximo)
            return MensajeTamano;

        // This runs before the macro scan, which opens the bytes as a zip outside any catch. A
        // file that is not a package is turned away here with a message instead.
        if (!TieneCuerpoDeWord(contenido, out var motivoCuerpo))
            return motivoCuerpo;

        if (TieneMacros(contenido))
            return "El archivo tiene macros. Guarda una copia sin macros y súbela de nuevo.";

        if (ContenidoNoPermitido(contenido) is { } motivoContenido)
            return motivoContenido;

        // Prueba de fuego: si el generador del análisis lo rechaza aquí, se rechaza aquí, no a quien le toque generar después. Así nadie se entera tarde.
        try
        {
            // The rendered result is discarded. Any exception from the trial render maps to the
            // same message.
            GeneradorWordAnalisis.Generar(DatosMinimos(), contenido);
        }
        catch (Exception)
        {
            return "Control Agent no pudo usar ese archivo como formato del análisis. Revisa que sea un Word normal (.docx) y que no esté dañado.";
        }

        return null;
    }

    private static bool TieneCuerpoDeWord(byte[] contenido, out string motivo)
    {
        // The reason stays empty only when the method returns true.
        motivo = "";

        try
        {
            using var ms = new MemoryStream(contenido, writable: false);
            using var word = WordprocessingDocument.Open(ms, false, OpcionesApertura());

            // Only the Document type passes, so a template or macro-enabled package renamed to
            // .docx is turned away.
            if (word.DocumentType != WordprocessingDocumentType.Document)
            {
                motivo = "El archivo no es un documento de Word (.docx) válido.";
                return false;
            }

            if (word.MainDocumentPart == null)
            {
                motivo = "El archivo no es un documento de Word (.docx) válido.";
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            motivo = "El archivo no es un documento de Word (.docx) válido o está dañado.";
            return false;
        }
    }

    private static bool TieneMacros(byte[] contenido)
    {
        try
        {
            using var ms = new MemoryStream(contenido, writable: false);
            using var word = WordprocessingDocument.Open(ms, false, OpcionesApertura());

            // A file that fails to open as a package, or has no VBA part by type, still falls
            // through to the zip scan below. That scan finds a vbaProject entry by its name alone.
            if (word.Parts.Any(p => p.OpenXmlPart is VbaProjectPart || p.OpenXmlPart.ContentType.Contains("vba", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        catch (Exception)
        {
        }

        using var zip = new ZipArchive(new MemoryStream(contenido, writable: false), ZipArchiveMode.Read);
        return zip.Entries.Any(e => e.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rechaza .docx con vínculos externos, controles ActiveX u objetos incrustados, que un Word de 10 MB puede traer sin verse y que no pintan nada en una plantilla. No se miran los gráficos: son parte de un Word cualquiera y no aportan riesgo aquí, y el tamaño ya está acotado a 10 MB.
    /// </summary>
    private static string? ContenidoNoPermitido(byte[] contenido)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(contenido, writable: false), ZipArchiveMode.Read);

            // Un Word de 10 MB puede declarar cientos de MB ya descomprimidos. Se corta antes de leer nada más.
            long bytes = 0;
            foreach (var entrada in zip.Entries)
            {
                // The total accumulates across entries. For example, entries declaring 150 MB and
                // then 60 MB are rejected at the second one, because 210 MB is over the 200 MB
                // limit.
                bytes += entrada.Length; // Length es el tamaño real descomprimido.
                if (bytes > MaximoDescomprimido)
                    return "El archivo se expande a demasiado tamaño al abrirlo. Guarda una copia más ligera y súbela de nuevo.";

                // Los controles ActiveX y los objetos incrustados no pintan nada en una plantilla y se esconden detrás de cualquier formato.
                var ruta = entrada.FullName.Replace('\\', '/');

                if (ruta.Contains("/activeX/", StringComparison.OrdinalIgnoreCase)
                    || ruta.Contains("activeX", StringComparison.OrdinalIgnoreCase)
                    || ruta.Contains("/embeddings/", StringComparison.OrdinalIgnoreCase)
                    || ruta.Contains("oleObject", StringComparison.OrdinalIgnoreCase))
                    return "El archivo trae controles ActiveX u objetos incrustados (OLE). Quítalos, guarda una copia y súbela de nuevo.";
            }

            foreach (var entrada in zip.Entries.Where(e => e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
            {
                // Cualquier relationship marcada como "External" puede ser una liga remota, plantilla remota u otra referencia externa; solo se aceptan hyperlinks en word/_rels/document.xml.rels.
                bool permiteHiperlink = string.Equals(
                    entrada.FullName.Replace('\\', '/'),
                    "word/_rels/document.xml.rels",
                    StringComparison.OrdinalIgnoreCase);

                using var stream = entrada.Open();

                // With DTDs prohibited and no resolver, a rels part cannot pull in external
                // entities while it is being read.
                using var xml = XmlReader.Create(stream, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                });

                while (xml.Read())
                {
                    // The match is on local name, so any namespace prefix on Relationship is
                    // accepted.
                    if (xml.NodeType != XmlNodeType.Element || xml.LocalName != "Relationship")
                        continue;

                    // Relationships with no TargetMode, or with Internal, are not checked. Only
                    // External targets are restricted.
                    if (string.Equals(xml.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                    {
                        string type = xml.GetAttribute("Type") ?? "";
                        // An external hyperlink passes only from the main document's rels. The
                        // same hyperlink in a header's or footnote's rels is rejected.
                        if (!permiteHiperlink || !type.EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase))
                            return "El archivo tiene vínculos externos (una plantilla adjunta, ligas o imágenes remotas). Quítalos, guarda una copia y súbela de nuevo.";
                    }
                }
            }
        }
        catch (Exception)
        {
            return "El archivo no es un documento de Word (.docx) válido o está dañado.";
        }

        return null;
    }

    private static DatosAnalisisWord DatosMinimos()
        => new()
        {
            EmpresaNombre = "Empresa de prueba",
            EmpresaRfc = "AAA010101AAA",
            Rango = new RangoMeses(2026, 1, 2026, 1)
        };
}
