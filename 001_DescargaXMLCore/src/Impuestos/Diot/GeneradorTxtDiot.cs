using System.Globalization;
using System.Text;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Servicio para la generación del archivo TXT oficial del DIOT.
/// El archivo es pipe‑delimited ( | ), sin encabezados y sin valores
/// monetarios con decimales (todos los importes se exportan en pesos enteros).
/// </summary>
public static class GeneradorTxtDiot
{
    public const string ContentType = "text/plain; charset=utf-8";

    // Rubros en el orden de sus columnas; null deja las columnas del rubro vacías.
    private static readonly RubroDiot?[] Rubros =
    {
        RubroDiot.Norte, RubroDiot.Sur, RubroDiot.Tasa16, RubroDiot.ImportacionBienes16,
        null,
    };

    public static string NombreArchivo(string rfc, int anio, int mes) =>
        $"DIOT_{rfc}_{anio}{mes:00}.txt";

    public static byte[] Generar(IReadOnlyList<RenglonDiot> renglones)
    {
        var sb = new StringBuilder();
        // Every line, the last included, ends in CRLF. An empty list produces zero bytes.
        foreach (var d in renglones)
            sb.Append(Linea(d)).Append("\r\n");

        // UTF‑8 without a byte-order mark, matching ContentType.
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    public static string Linea(RenglonDiot d)
    {
        var t = d.Tercero;
        var extranjero = t.Tipo == TipoTerceroDiot.Extranjero;

        // The capacity matches the final column count: 7 identity columns + 5×2 + 5×2 + 5×4 rubro
        // columns + 7 closing columns = 54.
        var cols = new List<string>(54)
        {
            ((int)t.Tipo).ToString("00", CultureInfo.InvariantCulture),
            d.TipoOperacion,
            extranjero && d.Rfc == CatalogoDiot.RfcExtranjeroGenerico ? "" : d.Rfc,
            // NumIdFiscal, NombreExtranjero y Pais siguen en su columna cuando no aplican (vacíos).
            extranjero ? Limpio(t.NumIdFiscal) : "",
            extranjero ? Limpio(t.NombreExtranjero) : "",
            extranjero ? Limpio(t.Pais) : "",
            extranjero && t.Pais == "ZZZ" ? Limpio(t.Jurisdiccion) : "",
        };

        // Each block walks Rubros in the same order. The null entry still emits its columns,
        // keeping positions fixed.
        foreach (var rubro in Rubros)
        {
            cols.Add(Num(rubro, d, m => m.Valor));
            cols.Add(Num(rubro, d, m => m.Devoluciones));
        }
        foreach (var rubro in Rubros)
        {
            cols.Add(Num(rubro, d, m => m.AcreditableGravadas));
            cols.Add(Num(rubro, d, m => m.AcreditableProporcion));
        }
        foreach (var rubro in Rubros)
        {
            cols.Add(Num(rubro, d, m => m.NoAcreditableProporcion));
            cols.Add(Num(rubro, d, m => m.NoAcreditableRequisitos));
            cols.Add(Num(rubro, d, m => m.NoAcreditableExentas));
            cols.Add("");
        }

        cols.Add(Num(d.IvaRetenido));
        cols.Add("");
        cols.Add(Num(d.Exentos));
        cols.Add(Num(d.Tasa0));
        cols.Add(Num(d.NoObjeto));
        cols.Add("");
        cols.Add(t.EfectosFiscales);

        return string.Join('|', cols);
    }

    private static string Num(RubroDiot? rubro, RenglonDiot d, Func<MontosRubroDiot, decimal> campo) =>
        rubro is { } u ? Num(campo(d.Rubros[u])) : "";

    // Importe redondeado a pesos enteros; el cero se deja vacío.
    private static string Num(decimal v)
    {
        var n = ArmadorDiot.Pesos(v);
        return n == 0 ? "" : n.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces pipes and line breaks so free text cannot add a column or split a record.
    /// </summary>
    private static string Limpio(string? s) => (s ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
}
