/*
 * Renders a QR module matrix as an 8-bit grayscale PNG built by hand. Each module becomes an
 * escala × escala block of black or white pixels, with margen white modules of border on every
 * side. The raw rows are zlib-compressed into a single IDAT chunk, and Trozo frames each chunk
 * with its length and a CRC from Crc32.
 */
namespace DescargaXML.Core.Pdf;

using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

internal static class QrPng
{
    public static byte[] Gris(List<BitArray> modulos, int escala, int margen)
    {
        // The matrix is taken as square, since its row count also serves as its width. For
        // example, 21 modules, margen 4 and escala 2 give lado = (21 + 8) × 2 = 58 pixels, stored
        // as 58 rows of 59 bytes.
        var lado = (modulos.Count + margen * 2) * escala;
        var bitmap = new byte[(lado + 1) * lado];
        for (var y = 0; y < lado; y++)
        {
            // Each row begins with a filter-type byte left at 0 (no filter), which is why every
            // row holds one extra byte.
            var fila = y * (lado + 1);
            // Border pixels map to a negative or too-large module index, so they stay white.
            var fy = (y / escala) - margen;
            for (var x = 0; x < lado; x++)
            {
                var fx = (x / escala) - margen;
                var negro = fy >= 0 && fy < modulos.Count && fx >= 0 && fx < modulos.Count
                    && modulos[fy][fx];
                bitmap[fila + 1 + x] = negro ? (byte)0 : (byte)255;
            }
        }
        using var salida = new MemoryStream();
        salida.Write(new ReadOnlySpan<byte>([137, 80, 78, 71, 13, 10, 26, 10]));
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0), lado);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), lado);
        // Bit depth 8; the remaining zero bytes select grayscale, the default compression and
        // filter methods, and no interlacing.
        ihdr[8] = 8;
        Trozo(salida, "IHDR", ihdr);
        using (var comprimido = new MemoryStream())
        {
            using (var z = new ZLibStream(comprimido, CompressionLevel.Optimal, leaveOpen: true))
                z.Write(bitmap);
            Trozo(salida, "IDAT", comprimido.ToArray());
        }
        Trozo(salida, "IEND", Array.Empty<byte>());
        return salida.ToArray();
    }

    private static void Trozo(Stream salida, string tipo, byte[] datos)
    {
        var tamano = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(tamano, datos.Length);
        salida.Write(tamano);
        // The CRC covers the four type bytes plus the data, but not the length.
        var crcBytes = new byte[4 + datos.Length];
        System.Text.Encoding.ASCII.GetBytes(tipo, 0, 4, crcBytes, 0);
        datos.CopyTo(crcBytes, 4);
        salida.Write(crcBytes);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(crcBytes));
        salida.Write(crc);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
