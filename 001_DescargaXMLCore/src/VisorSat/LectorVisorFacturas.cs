/*
 * Reads JSON responses from the SAT visor. Leer flattens the nested tree under data.factura
 * (ejercicio, then tipo de comprobante, then valores, then periodo) into one row per numeric
 * period, and adds the cut-off and generation dates. Periodos, EsPatron and ClasificarRoles read
 * other responses and return an empty list, false or Ilegible instead of throwing. The shared
 * helpers Lista, Texto, Entero and Monto turn missing or mistyped properties into no elements, "",
 * 0 or 0m, so a malformed branch yields zeros or no rows rather than an exception. Only Leer
 * throws, with FormatException, when the body is not JSON or has no data.factura object.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DescargaXML.Core.VisorSat;

/// <summary>
/// Extrae los datos de la factura de <c>sat_ConsultaFacturasFacturadas</c>: el corte, la
/// generación y el detalle por régimen y periodo. El catálogo de periodos se lee con
/// <see cref="Periodos"/>.
/// </summary>
public static class LectorVisorFacturas
{
    public static ConsultaFacturasLeida Leer(string json)
    {
        using JsonDocument doc = Abrir(json);
        // Only this top level is mandatory. Deeper levels that are missing or not arrays simply
        // add no rows.
        if (!doc.RootElement.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("factura", out JsonElement factura)
            || factura.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("La respuesta del visor no trae data.factura.");
        }

        List<FilaVisorFactura> filas = [];
        // Lista drops array items that are not objects. An ejercicio without a numeric "ejercicio"
        // field still produces rows, with year 0.
        foreach (JsonElement ejercicio in Lista(factura, "setEjercicio"))
        {
            int anio = Entero(ejercicio, "ejercicio");
            // Each period row takes régimen, método, forma, uso and the marks from its enclosing
            // valores entry. The tipo de comprobante level adds nothing to the row itself.
            foreach (JsonElement tipoComp in Lista(ejercicio, "setTipoComprobantes"))
            foreach (JsonElement valores in Lista(tipoComp, "setvalores"))
            foreach (JsonElement periodo in Lista(valores, "setPeriodo"))
            {
                // NumberStyles.None accepts digits only, so "03" gives 3, while " 3", "-1" and
                // "3.0" are skipped. Texto returns the raw text of a JSON number, so a numeric 5
                // also parses. No range check is made, so 0 or 13 passes.
                if (!int.TryParse(Texto(periodo, "periodo"),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int mes))
                {
                    continue;  // periodo no numérico: fuera
                }

                // Monto turns absent or non-numeric amounts into 0m, so a missing field cannot be
                // told apart from a real zero.
                filas.Add(new FilaVisorFactura(
                    Ejercicio: anio,
                    RegimenFiscal: Texto(valores, "regimenFiscal"),
                    MetodoPago: Texto(valores, "metodoPago"),
                    GrupoFormaPago: Texto(valores, "formaPago"),
                    GrupoUso: Texto(valores, "usoCFDI"),
                    MarcaPodebi: Texto(valores, "marcaPODEBI"),
                    MarcaDecreto: Texto(valores, "marcaDecreto"),
                    Mes: mes,
                    CfdiVigentes: Entero(periodo, "cfdiVigentes"),
                    CfdiCancelados: Entero(periodo, "cfdiCancelados"),
                    SubTotal: Monto(periodo, "sumSubTotal"),
                    Descuento: Monto(periodo, "sumDescuento"),
                    SubTotalNeto: Monto(periodo, "sumSubTotalNeto"),
                    Total: Monto(periodo, "sumTotal"),
                    RetIsr: Monto(periodo, "sumRetISR"),
                    RetIva: Monto(periodo, "sumRetIVA"),
                    RetIeps: Monto(periodo, "sumRetIEPS"),
                    TrasIva: Monto(periodo, "sumTrasIVA"),
                    TrasIvaTasa08: Monto(periodo, "sumTrasIVATasa08"),
                    TrasIvaTasa16: Monto(periodo, "sumTrasIVATasa16"),
                    TrasIeps: Monto(periodo, "sumTrasIEPS"),
                    BaseIva08: Monto(periodo, "sumTrasIVATasaBase08"),
                    BaseIva16: Monto(periodo, "sumTrasIVATasaBase16"),
                    BaseIva0: Monto(periodo, "sumTrasIVATasaBase0"),
                    IvaExento: Monto(periodo, "sumTrasIVAExento"),
                    IvaNoObjeto: Monto(periodo, "sumTrasIVANoObjeto"),
                    BaseIeps: Monto(periodo, "sumTrasIEPSBase"),
                    ImportePagado: Monto(periodo, "sumImportePagado"),
                    BaseIvaPodebi: Monto(periodo, "sumTrasBaseIVAPODEBI"),
                    BaseIvaDecreto: Monto(periodo, "sumTrasBaseIVADecreto")));
            }
        }

        // Dates that are missing or unreadable become null, and the rows are still returned.
        return new ConsultaFacturasLeida(
            FechaCorte: Fecha(Texto(factura, "fechaCorte")),
            FechaGeneracion: Fecha(Texto(factura, "fechaGeneracion")),
            Filas: filas,
            Tipo: Texto(factura, "tipo"));
    }

    /// <summary>
    /// El arreglo de periodos de <c>sat_obtienePeriodos</c>. Lo que no sea número entero
    /// se omite; un cuerpo que no es arreglo da vacío.
    /// </summary>
    public static IReadOnlyList<int> Periodos(string jsonObtienePeriodos)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(jsonObtienePeriodos);
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? [.. doc.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _))
                    .Select(e => e.GetInt32())]
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Si el padrón trae un rol que contenga "PATRON". Si la raíz no es objeto o el
    /// JSON no es válido, no es patrón.
    /// </summary>
    public static bool EsPatron(string jsonRfcAmpliado)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(jsonRfcAmpliado);
            // The match is made on the normalized description, so "Patrón" and "patron" both
            // count. Any description containing the substring counts as well.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && Lista(doc.RootElement, "roles")
                       .Any(r => Normalizar(Texto(r, "descripcionRol")).Contains("PATRON"));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Los roles del padrón, distinguiendo el ilegible del que no tiene rol de patrón.
    /// </summary>
    public static RolesVisor ClasificarRoles(string jsonRfcAmpliado)
    {
        // Empty or whitespace-only text is treated as unreadable before any parsing is tried.
        if (string.IsNullOrWhiteSpace(jsonRfcAmpliado))
        {
            return RolesVisor.Ilegible;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(jsonRfcAmpliado);
            // A readable body needs an object root with a "roles" array. An empty array is
            // readable and ends up as SinPatron.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("roles", out JsonElement roles)
                || roles.ValueKind != JsonValueKind.Array)
            {
                return RolesVisor.Ilegible;
            }
        }
        catch (JsonException)
        {
            return RolesVisor.Ilegible;
        }
        // The text is parsed again inside EsPatron. Because the shape was already checked above,
        // false here means only that no role matched.
        return EsPatron(jsonRfcAmpliado) ? RolesVisor.Patron : RolesVisor.SinPatron;
    }

    private static JsonDocument Abrir(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new FormatException("La respuesta del visor no es un JSON válido.", ex);
        }
    }

    private static IEnumerable<JsonElement> Lista(JsonElement e, string nombre)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(nombre, out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        // The filter is lazy and reads from the JsonDocument, so callers must enumerate it before
        // the document is disposed. Leer and EsPatron do this inside their using scope.
        return arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object);
    }

    /// <summary>
    /// TryGetProperty requires e to be an object; every caller passes either an item from Lista or
    /// the factura element checked in Leer. A number yields its raw text, for example 601 gives
    /// "601", while null, booleans, arrays and objects give "".
    /// </summary>
    private static string Texto(JsonElement e, string nombre)
        => !e.TryGetProperty(nombre, out JsonElement v) ? ""
           : v.ValueKind switch
           {
               JsonValueKind.String => v.GetString() ?? "",
               JsonValueKind.Number => v.GetRawText(),
               _ => ""
           };

    /// <summary>
    /// A quoted value like "12", a fraction or an out-of-range number all give 0.
    /// </summary>
    private static int Entero(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out JsonElement v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt32(out int n)
            ? n : 0;

    /// <summary>
    /// Only JSON numbers are read. A quoted amount like "1500.00" gives 0m.
    /// </summary>
    private static decimal Monto(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out JsonElement v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetDecimal(out decimal n)
            ? n : 0m;

    /// <summary>
    /// Los primeros 10 caracteres en ISO, con las barras normalizadas.
    /// </summary>
    private static DateOnly? Fecha(string s)
        => s.Length >= 10
           && DateOnly.TryParseExact(s[..10].Replace('/', '-'),
               "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d)
            ? d : null;

    /// <summary>Sin tildes y sin distinguir mayúsculas, para leer el texto del SAT.</summary>
    internal static string Normalizar(string s)
    {
        // FormD splits an accented letter into its base letter plus a NonSpacingMark, which the
        // loop then drops. So "Patrón" becomes "PATRON" after uppercasing.
        string descompuesto = s.Normalize(NormalizationForm.FormD);
        StringBuilder sinTildes = new(descompuesto.Length);
        foreach (char c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sinTildes.Append(c);
            }
        }
        return sinTildes.ToString().ToUpperInvariant();
    }
}
