using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Separa el paquete que entrega el buzón. Un archivo suelto se clasifica
/// tal cual; un <c>.zip</c> se desempaqueta en un solo nivel y cada entrada
/// se clasifica por separado:
/// <list type="bullet">
///   <item>El metadata suelto se reconoce por su cabecera, sea cual sea el
///         nombre del archivo; dentro del zip, un <c>.txt</c> con esa
///         cabecera.</item>
///   <item>Un <c>.txt</c> ajeno no se acusa: queda como desconocido.</item>
///   <item>Las entradas que pasan los topes de tamaño quedan como excedidas,
///         sin contenido.</item>
/// </list>
/// </summary>
public static class ClasificadorCarga
{
    /// <summary>Tope por entrada: no más de 50 MiB desempaquetados. Por encima
    /// —tanto en lo declarado como en lo realmente extraído— la entrada queda en
    /// <see cref="TipoArchivoCarga.Excedido"/>: se acusa y no se toca.</summary>
    public const long MaximoEntradaZip = 50L * 1024 * 1024;

    /// <summary>Tope total desempaquetado (200 MiB) y número máximo de entradas.</summary>
    public const long MaximoTotalZip = 200L * 1024 * 1024;
    public const int MaximoEntradasZip = 10_000;
    private const string MotivoTamano = "excede el tamaño máximo permitido";

    public static IReadOnlyList<ArchivoCarga> Separar(string nombre, byte[] contenido)
        => Separar(nombre, contenido, MaximoEntradaZip, MaximoTotalZip, MaximoEntradasZip);

    internal static IReadOnlyList<ArchivoCarga> Separar(
        string nombre, byte[] contenido, long maximoEntrada, long maximoTotal,
        int maximoEntradas = MaximoEntradasZip)
    {
        // Input under 4 bytes is never treated as a zip.
        if (!EsZip(contenido))
            return new[] { Clasificar(nombre, contenido) };

        try
        {
            // An InvalidDataException raised midway, even after some entries were read, discards
            // the partial list and returns the package whole.
            return DeZip(nombre, contenido, maximoEntrada, maximoTotal, maximoEntradas);
        }
        catch (InvalidDataException)
        {
            // Firma PK\x03\x04 pero sin central directory o con la estructura
            // rota: no es un zip recuperable. No se pierde: queda íntegro como
            // resultado irresuelto, exactamente como llegó.
            return new[] { new ArchivoCarga(nombre, TipoArchivoCarga.Desconocido, contenido) };
        }
    }

    /// <summary>Lee el contenido como texto (UTF-8) aceptando BOM.</summary>
    public static string Texto(byte[] contenido)
    {
        using var lector = new StreamReader(new MemoryStream(contenido), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return lector.ReadToEnd();
    }

    private static bool EsZip(byte[] b)
        => b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04;

    private static ArchivoCarga Clasificar(string nombre, byte[] contenido)
    {
        if (EsMetadata(contenido))
            return new ArchivoCarga(nombre, TipoArchivoCarga.Metadata, contenido);

        // Un .txt cualquiera no es un CFDI: no se acusa.
        if (nombre.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            return new ArchivoCarga(nombre, TipoArchivoCarga.Desconocido, contenido);

        // Todo lo demás; el cribado de si es de verdad un CFDI lo hace el resto.
        return new ArchivoCarga(nombre, TipoArchivoCarga.Xml, contenido);
    }

    /// <summary>El metadata se reconoce por su cabecera, no por nombre: el sufijo
    /// varía según de dónde se descargó.</summary>
    private static bool EsMetadata(byte[] contenido)
    {
        // Basta la cabecera; no se decodifica el archivo entero.
        var muestra = Encoding.UTF8.GetString(contenido, 0, Math.Min(contenido.Length, 4096));
        var primera = muestra.IndexOf('\n');
        // With no newline in the 4096-byte sample, the whole sample is tested as the header.
        return LectorPaqueteMetadata.EsEncabezado(primera < 0 ? muestra : muestra[..primera]);
    }

    /// <summary>Desempaqueta las entradas del zip y clasifica cada una. Los
    /// topes de tamaño y de número de entradas valen para el conjunto.</summary>
    private static IReadOnlyList<ArchivoCarga> DeZip(
        string nombre, byte[] contenido, long maximoEntrada, long maximoTotal, int maximoEntradas)
    {
        var separados = new List<ArchivoCarga>();
        using var archivo = new ZipArchive(new MemoryStream(contenido), ZipArchiveMode.Read);
        long acumulado = 0;
        // Una vez agotado el tope total, las entradas que siguen también
        // quedan como excedidas.
        bool excedido = false;
        var entradas = 0;
        foreach (var entrada in archivo.Entries)
        {
            if (entrada.FullName.EndsWith('/'))
                continue;
            // Only files count, because directories were skipped above. The single excess record
            // carries the package name, not an entry name, and ends the loop.
            if (++entradas > maximoEntradas)
            {
                separados.Add(new ArchivoCarga(nombre, TipoArchivoCarga.Excedido,
                    Array.Empty<byte>(),
                    $"el zip trae más de {maximoEntradas} archivos; se omitió el resto"));
                break;
            }

            // For example, "paquete.zip/carpeta/a.xml".
            var nombreInterno = $"{nombre}/{entrada.FullName}";
            // Hasta donde cabe en el tope de la entrada y en lo que del total
            // todavía está sin gastar.
            var margen = Math.Min(maximoEntrada, maximoTotal - acumulado);
            // The declared length is only a cheap first filter, since it can lie. LeerHasta
            // enforces the same margin on the bytes actually inflated. Once the total is spent,
            // later entries are marked without being opened.
            byte[]? leido = !excedido && entrada.Length <= margen
                ? LeerHasta(entrada, margen) : null;
            // margen below maximoEntrada means the total cap was the binding one. For example,
            // with 180 MiB already read, margen is 20 MiB, so a 30 MiB entry exhausts the total
            // and every later entry is excedido. If only the per-entry cap tripped, smaller later
            // entries are still read.
            if (leido is null)
            {
                // Si saltó el tope total, el conjunto se da por excedido.
                if (margen < maximoEntrada)
                    excedido = true;
                separados.Add(new ArchivoCarga(nombreInterno, TipoArchivoCarga.Excedido,
                    Array.Empty<byte>(), MotivoTamano));
                continue;
            }

            // This counts bytes really read, not declared sizes.
            acumulado += leido.Length;
            // El .xml es el CFDI; un .txt es metadata solo si trae su cabecera.
            var tipo = entrada.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                ? TipoArchivoCarga.Xml
                : entrada.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && EsMetadata(leido)
                    ? TipoArchivoCarga.Metadata
                    : TipoArchivoCarga.Desconocido;
            // Unlike a loose file, an entry with any other extension ends as unknown, not as XML.
            separados.Add(new ArchivoCarga(nombreInterno, tipo, leido));
        }
        return separados;
    }

    /// <summary>Lee la entrada hasta un tope, sin depender del tamaño que declara
    /// (puede mentir). Pasado el tope da null.</summary>
    private static byte[]? LeerHasta(ZipArchiveEntry entrada, long maximo)
    {
        using var lector = entrada.Open();
        using var salida = new MemoryStream();
        var buffer = new byte[81920];
        int leidos;
        while ((leidos = lector.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check comes before writing, so the buffer never grows past maximo. Exactly
            // maximo bytes is accepted.
            if (salida.Length + leidos > maximo)
                return null;
            salida.Write(buffer, 0, leidos);
        }
        return salida.ToArray();
    }
}
