/*
 * Turns a chain of related documents into Spanish display text. Liga phrases one link from the
 * current document's side, in one of three ways: payment wording, substitution wording for type
 * 04, or a catalog description of the relation type. Resumen flattens all levels and counts
 * downloaded documents by comprobante type. Entries with no downloaded CFDI are counted
 * separately, and the Contar, Nombre and Orden helpers supply the plurals and the fixed type
 * order.
 */
using System.Globalization;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>Textos en español de la cadena de documentos relacionados.</summary>
public static class TextosRelacionados
{
    /// <summary>
    /// Amounts are formatted with N2 in this culture, so separators follow es-MX regardless of the
    /// server culture.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Texto corto de una liga, desde éste documento.</summary>
    public static string Liga(LigaCadena l)
    {
        if (l.Origen == OrigenRelacion.Pago)
        {
            // The parcialidad fragment is only built when NumParcialidad has a value; otherwise
            // the shorter wording is used.
            string? parcialidad = l.NumParcialidad is { } n ? $"parcialidad {n}" : null;

            var partes = new List<string>
            {
                l.Direccion == DireccionLiga.Menciona
                    ? parcialidad is null ? "Pago de " + l.EtiquetaOtro : "Pago " + parcialidad + " de " + l.EtiquetaOtro
                    : parcialidad is null ? "Pagada por " + l.EtiquetaOtro : $"Pagada por {l.EtiquetaOtro} ({parcialidad})",
            };

            // TrimEnd removes the trailing space when MonedaDocumento is empty or null. For
            // example, 1500.5 with "MXN" gives "pagado 1,500.50 MXN".
            if (l.ImportePagado is { } pagado)
                partes.Add(("pagado " + pagado.ToString("N2", Mx) + " " + l.MonedaDocumento).TrimEnd());
            if (l.SaldoInsoluto is { } saldo)
                partes.Add("saldo " + saldo.ToString("N2", Mx));

            return string.Join(" · ", partes);
        }

        // Type 04 is handled before the catalog lookup so it gets its own "Sustituye/Sustituido"
        // wording.
        if (l.TipoRelacion == "04")
            return l.Direccion == DireccionLiga.Menciona
                ? "Sustituye a " + l.EtiquetaOtro + " (04)"
                : "Sustituido por " + l.EtiquetaOtro + " (04)";

        // Describir returning null falls back to a fixed text, so the sentence is never left
        // without a type.
        string tipo = CatalogoCfdi.Describir(CatalogoCfdi.TipoRelacion, l.TipoRelacion) ?? "sin tipo de relación";

        return l.Direccion == DireccionLiga.Menciona
            ? "Relaciona a " + l.EtiquetaOtro + ": " + tipo
            : "Relacionado por " + l.EtiquetaOtro + ": " + tipo;
    }

    /// <summary>"Ingreso", etc. La clave tal cual si no es conocida.</summary>
    public static string? Tipo(string? tipoComprobante) => tipoComprobante switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        "N" => "Nómina",
        "T" => "Traslado",
        _ => tipoComprobante,
    };

    /// <summary>Cuántos de cada tipo hay en total, sin la partida.</summary>
    /// <remarks>
    /// Excluye a los nodos no descargados de la cuenta por tipo. Van aparte, como en el árbol.
    /// </remarks>
    public static string Resumen(ResultadoCadena r)
    {
        List<DocumentoCadena> documentos = r.Niveles.SelectMany(n => n.Documentos).ToList();
        // An empty chain yields an empty string instead of a sentence with zero counts.
        if (documentos.Count == 0) return "";

        // Unknown type keys all get Orden 5, so they sort after the known types and then
        // alphabetically by key.
        List<string> partes = documentos
            .Where(d => d.Cfdi is not null)
            .GroupBy(d => d.Cfdi!.TipoComprobante)
            .OrderBy(g => Orden(g.Key))
            .ThenBy(g => g.Key)
            .Select(g => Contar(g.Count(), Nombre(g.Key)))
            .ToList();

        int noDescargados = documentos.Count(d => d.Cfdi is null);
        if (noDescargados > 0)
            partes.Add(Contar(noDescargados, ("no descargado", "no descargados")));

        // Example: three documents over two levels, two "I" plus one not downloaded, gives "3
        // documentos relacionados en 2 niveles: 2 ingresos, 1 no descargado."
        return $"{Contar(documentos.Count, ("documento relacionado", "documentos relacionados"))} en {Contar(r.Niveles.Count, ("nivel", "niveles"))}: {string.Join(", ", partes)}.";
    }

    private static string Contar(int n, (string Uno, string Varios) nombre)
        => $"{n} {(n == 1 ? nombre.Uno : nombre.Varios)}";

    /// <summary>
    /// An unknown key is used as both the singular and the plural.
    /// </summary>
    private static (string Uno, string Varios) Nombre(string tipo) => tipo switch
    {
        "I" => ("ingreso", "ingresos"),
        "E" => ("egreso", "egresos"),
        "P" => ("pago", "pagos"),
        "N" => ("nómina", "nóminas"),
        "T" => ("traslado", "traslados"),
        _ => (tipo, tipo),
    };

    private static int Orden(string tipo) => tipo switch
    {
        "I" => 0,
        "E" => 1,
        "P" => 2,
        "N" => 3,
        "T" => 4,
        _ => 5,
    };
}
