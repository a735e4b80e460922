/*
 * Turns a JSON string into GZip-compressed UTF-8 bytes and back; Descomprimir reverses Comprimir.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DescargaXML.Core.Impuestos.Iva;

public static class CompresionResultadoIva
{
    public static byte[] Comprimir(string json)
    {
        using var salida = new MemoryStream();
        // The inner block disposes the GZip stream first, flushing its footer into salida before
        // ToArray; leaveOpen keeps salida usable.
        using (var gz = new GZipStream(salida, CompressionLevel.Optimal, leaveOpen: true))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            gz.Write(bytes, 0, bytes.Length);
        }
        return salida.ToArray();
    }

    public static string Descomprimir(byte[] comprimido)
    {
        using var entrada = new MemoryStream(comprimido);
        using var gz = new GZipStream(entrada, CompressionMode.Decompress);
        using var lector = new StreamReader(gz, Encoding.UTF8);
        return lector.ReadToEnd();
    }
}
