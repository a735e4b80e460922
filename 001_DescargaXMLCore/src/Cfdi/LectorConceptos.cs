using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>Extrae los conceptos (renglones detallados) del XML de un CFDI 3.3/4.0.</summary>
public static class LectorConceptos
{
    public static IReadOnlyList<ConceptoCfdi> Leer(XElement raiz)
    {
        // Se usa el namespace de la raíz, así que no dependemos del prefijo que use el archivo.
        XNamespace ns = raiz.Name.Namespace;
        // With no Conceptos node the result is an empty list, never null.
        return raiz.Element(ns + "Conceptos")?.Elements(ns + "Concepto")
                   .Select(c => new ConceptoCfdi(
                       Opt(c, "ClaveProdServ"),
                       Opt(c, "NoIdentificacion"),
                       Dec(c, "Cantidad"),
                       Opt(c, "ClaveUnidad"),
                       Opt(c, "Unidad"),
                       Req(c, "Descripcion"),
                       Dec(c, "ValorUnitario"),
                       Dec(c, "Importe"),
                       DecOpt(c, "Descuento"),
                       Opt(c, "ObjetoImp"),
                       ImpuestosDeConcepto(c, ns),
                       CuentasPredialesDeConcepto(c)))
                   .ToList()
               ?? (IReadOnlyList<ConceptoCfdi>)Array.Empty<ConceptoCfdi>();
    }

    /// <summary>
    /// Lee los números de las cuentas prediales (arrendamiento inmobiliario) que son hijos directos
    /// del concepto con nombre local <c>CuentaPredial</c>, sin importar el namespace.
    /// </summary>
    public static IReadOnlyList<string> CuentasPredialesDeConcepto(XElement concepto)
    {
        // Matches CuentaPredial in any namespace. Numbers that are missing or blank after trimming
        // are skipped.
        return concepto.Elements()
            .Where(e => e.Name.LocalName == "CuentaPredial")
            .Select(e => e.Attribute("Numero")?.Value?.Trim())
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToList();
    }

    /// <summary>
    /// Lee los impuestos declarados en el nodo <c>Impuestos</c> hijo directo del concepto
    /// (<c>Traslados/Traslado</c> y <c>Retenciones/Retencion</c>).
    /// Sin atributo TasaOCuota la tasa queda en null.
    /// </summary>
    public static IReadOnlyList<ImpuestoConceptoCfdi> ImpuestosDeConcepto(XElement concepto, XNamespace ns)
    {
        XElement? impuestos = concepto.Element(ns + "Impuestos");
        if (impuestos == null) return Array.Empty<ImpuestoConceptoCfdi>();

        var lista = new List<ImpuestoConceptoCfdi>();
        // Transferred taxes always come before withheld ones in the list.
        foreach (var t in impuestos.Element(ns + "Traslados")?.Elements(ns + "Traslado")
                          ?? Enumerable.Empty<XElement>())
        {
            lista.Add(new ImpuestoConceptoCfdi("Traslado", Req(t, "Impuesto"), Opt(t, "TipoFactor"),
                DecOpt(t, "TasaOCuota"), DecOpt(t, "Base"), DecOpt(t, "Importe")));
        }
        foreach (var r in impuestos.Element(ns + "Retenciones")?.Elements(ns + "Retencion")
                          ?? Enumerable.Empty<XElement>())
        {
            lista.Add(new ImpuestoConceptoCfdi("Retención", Req(r, "Impuesto"), Opt(r, "TipoFactor"),
                DecOpt(r, "TasaOCuota"), DecOpt(r, "Base"), DecOpt(r, "Importe")));
        }
        return lista;
    }

    private static string? Opt(XElement e, string nombre) => e.Attribute(nombre)?.Value;

    /// <summary>
    /// A missing required attribute throws, so one bad Concepto makes the whole read fail.
    /// </summary>
    private static string Req(XElement e, string nombre) =>
        Opt(e, nombre) ?? throw new FormatException($"El CFDI no tiene el atributo '{nombre}' en <{e.Name.LocalName}>.");

    /// <summary>
    /// Text that does not parse throws FormatException. Nothing is swallowed here, unlike in
    /// LectorCombustible.
    /// </summary>
    private static decimal Dec(XElement e, string nombre) =>
        decimal.Parse(Req(e, nombre), CultureInfo.InvariantCulture);

    /// <summary>
    /// An absent attribute gives null, but one that is present and does not parse still throws.
    /// </summary>
    private static decimal? DecOpt(XElement e, string nombre) =>
        Opt(e, nombre) is { } v ? decimal.Parse(v, CultureInfo.InvariantCulture) : null;
}
