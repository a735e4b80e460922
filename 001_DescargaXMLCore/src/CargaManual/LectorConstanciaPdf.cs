using System.Linq;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.CargaManual;

/// <summary>Constancia de Situación Fiscal. Su fecha es la de EMISIÓN que aparece en el propio documento
/// («a 9 de abril de 2026»). No trae ejercicio ni periodo.</summary>
public static class LectorConstanciaPdf
{
    // El RFC propio del documento va en el encabezado: se busca solo dentro de esta ventana fija de caracteres
    // iniciales, para no confundirlo con otros RFC citados más adelante.
    private const int VentanaRfc = 2500;
    /// <summary>
    /// This is case-sensitive, and the lookarounds stop an RFC from being cut out of a longer
    /// alphanumeric run.
    /// </summary>
    private static readonly Regex Rfc = new(@"(?<![A-Z0-9Ñ&])[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}(?![A-Z0-9])", RegexOptions.CultureInvariant);
    private static readonly Regex Emision = new(
        @"Fecha\s+de\s+Emisi[oó]n.{0,120}?\bA\s+(\d{1,2})\s+DE\s+(\p{L}+)\s+DE\b(?<resto>.{0,80})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only a whole-word year from 2000 to 2100 is accepted.
    /// </summary>
    private static readonly Regex Anio = new(@"\b(20\d{2}|2100)\b", RegexOptions.CultureInvariant);

    public static DatosDocumento? Leer(string texto)
    {
        if (!TextoPdf.Plano(texto, quitarAcentos: true).Contains("constancia de situacion fiscal")) return null;

        var datos = new DatosDocumento { Tipo = TipoDocumentoCargado.Constancia };

        // Se toma el RFC con más apariciones dentro de la ventana inicial; a igualdad, el que aparece primero.
        var inicio = texto[..Math.Min(texto.Length, VentanaRfc)];
        // If one RFC appears three times in the window and another twice, the first is taken. If
        // there is no match, the result is null.
        datos.Rfc = Rfc.Matches(inicio).Select(m => m.Value).GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => inicio.IndexOf(g.Key, StringComparison.Ordinal)).Select(g => g.Key).FirstOrDefault();

        var emision = Emision.Match(texto);
        if (emision.Success)
        {
            // El año se busca en el resto que sigue al rótulo «A 9 DE ABRIL DE».
            var anio = Anio.Match(emision.Groups["resto"].Value);
            // If the 80 characters after "DE" hold no year, Fecha stays null.
            if (anio.Success)
                datos.Fecha = TextoPdf.FechaEnLetras(int.Parse(emision.Groups[1].Value), emision.Groups[2].Value, int.Parse(anio.Value));
        }

        return datos;
    }
}
