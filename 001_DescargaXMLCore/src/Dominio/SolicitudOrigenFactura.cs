/*
 * Turns one parsed CFDI concept into a row ready to store. Text fields are cut to fixed maximum
 * lengths. Tax amounts are summed by transfer or withholding kind and tax code into four nullable
 * columns. The full per-tax breakdown is kept as child CfdiConceptoImpuesto rows only when the
 * concept carries an IEPS transfer. Desde is the entry point, and TieneIeps, Sumar and Recortar
 * are the helpers it calls.
 */
namespace DescargaXML.Core.Dominio;

public class CfdiConcepto
{
    public int Id { get; set; }
    public int CfdiDescargadoId { get; set; }
    public CfdiDescargado Cfdi { get; set; } = null!;

    /// <summary>Posición del concepto en el CFDI; estable mientras no se reemitan los XML.</summary>
    public int NumConcepto { get; set; }

    public string? ClaveProdServ { get; set; }
    public string? NoIdentificacion { get; set; }
    public decimal Cantidad { get; set; }
    public string? ClaveUnidad { get; set; }
    public string? Unidad { get; set; }
    public string? ObjetoImp { get; set; }
    public string Descripcion { get; set; } = "";
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal? Descuento { get; set; }
    public decimal? IvaTrasladado { get; set; }
    public decimal? IepsTrasladado { get; set; }
    public decimal? IsrRetenido { get; set; }
    public decimal? IvaRetenido { get; set; }

    public List<CfdiConceptoImpuesto> Impuestos { get; set; } = [];

    /// <summary>
    /// The caller supplies numConcepto, and nothing here checks that it is unique within the CFDI.
    /// Descripcion falls back to "" when the source is null, while the other text fields stay null.
    /// For example, two IVA transfers of 16.00 and 4.00 give IvaTrasladado 20.00.
    /// </summary>
    public static CfdiConcepto Desde(int numConcepto, Cfdi.ConceptoCfdi c) => new()
    {
        NumConcepto = numConcepto,
        ClaveProdServ = Recortar(c.ClaveProdServ, 8),
        NoIdentificacion = Recortar(c.NoIdentificacion, 100),
        Cantidad = c.Cantidad,
        ClaveUnidad = Recortar(c.ClaveUnidad, 3),
        Unidad = Recortar(c.Unidad, 20),
        ObjetoImp = Recortar(c.ObjetoImp, 2),
        Descripcion = Recortar(c.Descripcion, 1000) ?? "",
        ValorUnitario = c.ValorUnitario,
        Importe = c.Importe,
        Descuento = c.Descuento,
        IvaTrasladado = Sumar(c.Impuestos, "Traslado", "002"),
        IepsTrasladado = Sumar(c.Impuestos, "Traslado", "003"),
        IsrRetenido = Sumar(c.Impuestos, "Retención", "001"),
        IvaRetenido = Sumar(c.Impuestos, "Retención", "002"),

        // Solo lo que trae IEPS se conserva desglosado: el IVA y el ISR tienen columnas propias y son más frecuentes.
        Impuestos = TieneIeps(c.Impuestos)
            ? c.Impuestos!.Select(i => new CfdiConceptoImpuesto
            {
                Tipo = i.Tipo,
                Impuesto = i.Impuesto,
                TipoFactor = i.TipoFactor,
                TasaOCuota = i.TasaOCuota,
                Base = i.Base,
                Importe = i.Importe,
            }).ToList()
            : [],
    };

    /// <summary>
    /// Only a Traslado entry with code 003 counts, so an IEPS withholding on its own does not keep
    /// the breakdown. A true result also guarantees the list is not null, which is why Desde can
    /// use c.Impuestos! in that branch.
    /// </summary>
    private static bool TieneIeps(IReadOnlyList<Cfdi.ImpuestoConceptoCfdi>? impuestos)
        => impuestos is not null && impuestos.Any(i => i.Tipo == "Traslado" && i.Impuesto == "003");

    /// <summary>
    /// Tipo and code are matched by exact, case-sensitive string comparison, so "Retención" has to
    /// arrive with its accent. Entries whose Importe is null are skipped rather than counted as
    /// zero.
    /// </summary>
    private static decimal? Sumar(IReadOnlyList<Cfdi.ImpuestoConceptoCfdi>? impuestos, string tipo, string codigo)
    {
        var importes = (impuestos ?? [])
            .Where(i => i.Tipo == tipo && i.Impuesto == codigo && i.Importe is not null)
            .Select(i => i.Importe!.Value)
            .ToList();
        // Returning null when nothing matched keeps "no such tax" apart from a tax that totals
        // zero. A single IVA entry with Importe 0 gives 0, not null.
        return importes.Count == 0 ? null : importes.Sum();
    }

    /// <summary>
    /// Keeps the first longitud UTF-16 characters. For example, "ABCDEFGHIJ" with longitud 8
    /// becomes "ABCDEFGH", and null stays null.
    /// </summary>
    private static string? Recortar(string? valor, int longitud)
        => valor is null ? null : valor.Length <= longitud ? valor : valor[..longitud];
}

/// <summary>
/// One tax line of a concept, copied field by field from the parsed tax. It is only created for
/// concepts that carry an IEPS transfer.
/// </summary>
public class CfdiConceptoImpuesto
{
    public int Id { get; set; }
    public int CfdiConceptoId { get; set; }
    public CfdiConcepto CfdiConcepto { get; set; } = null!;

    /// <summary><c>Traslado</c> o <c>Retención</c>.</summary>
    public string Tipo { get; set; } = string.Empty;

    /// <summary>Clave SAT del impuesto: 001 ISR, 002 IVA, 003 IEPS.</summary>
    public string Impuesto { get; set; } = string.Empty;

    public string? TipoFactor { get; set; }
    public decimal? TasaOCuota { get; set; }
    public decimal? Base { get; set; }
    public decimal? Importe { get; set; }
}
