/*
 * Turns a CFDI XML document into a CfdiCompleto record, throwing FormatException when the root is
 * not Comprobante, when Emisor, Receptor or a TimbreFiscalDigital element is missing, or when a
 * required attribute is absent. The byte overload wraps the bytes in a stream and passes it to the
 * stream overload. That overload reads the header, issuer, receiver, stamp, related documents and
 * document-level taxes itself. It hands concepts, payments, payroll and, for income documents
 * only, the fuel statement to separate readers. Small helpers read attributes as optional strings,
 * required strings, invariant-culture decimals and dates.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

public static class CfdiCompletoParser
{
    /// <summary>
    /// The stamp namespace is fixed, while the cfdi namespace is taken from the root element at
    /// parse time, so the Emisor and Receptor lookups follow whatever namespace the document itself
    /// uses.
    /// </summary>
    private static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

    public static CfdiCompleto Parse(byte[] xml)
    {
        using var ms = new MemoryStream(xml);
        return Parse(ms);
    }

    public static CfdiCompleto Parse(Stream xml)
    {
        XElement root = XDocument.Load(xml).Root
            ?? throw new FormatException("El XML está vacío.");

        if (root.Name.LocalName != "Comprobante")
            throw new FormatException($"El XML no es un CFDI: el elemento raíz es <{root.Name.LocalName}>.");

        XNamespace cfdi = root.Name.Namespace;
        XElement emisor = root.Element(cfdi + "Emisor")
            ?? throw new FormatException("El CFDI no tiene nodo Emisor.");
        XElement receptor = root.Element(cfdi + "Receptor")
            ?? throw new FormatException("El CFDI no tiene nodo Receptor.");
        // Descendants searches the whole tree rather than one fixed parent, and the first stamp
        // found is used.
        XElement tfd = root.Descendants(Tfd + "TimbreFiscalDigital").FirstOrDefault()
            ?? throw new FormatException("El CFDI no tiene TimbreFiscalDigital: no está timbrado.");

        string uuidRaw = Req(tfd, "UUID");
        if (!Guid.TryParse(uuidRaw, out var guid))
        {
            // Long invalid values are cut to their first 64 characters plus "..." so the message
            // stays short.
            string resumen = uuidRaw.Length > 64 ? uuidRaw[..64] + "..." : uuidRaw;
            throw new FormatException($"El UUID '{resumen}' no tiene formato de GUID válido.");
        }

        var conceptos = LectorConceptos.Leer(root);
        // Each CfdiRelacionado takes TipoRelacion from its parent group; UUIDs are upper-cased,
        // and entries without a UUID become empty strings and are then dropped.
        var relacionados = root.Elements(cfdi + "CfdiRelacionados")
            .SelectMany(n => n.Elements(cfdi + "CfdiRelacionado")
                .Select(r => new CfdiRelacionadoCfdi(
                    Opt(n, "TipoRelacion"),
                    (Opt(r, "UUID") ?? "").ToUpperInvariant())))
            .Where(r => r.Uuid.Length > 0).ToList();

        // Impuestos del nivel del CFDI: traslados y retenciones.
        var impuestos = new List<ImpuestoCfdi>();
        var nodoImpuestos = root.Element(cfdi + "Impuestos");
        // If Impuestos or Traslados is missing, the chain yields null and the loop runs over an
        // empty sequence; a missing Importe is stored as 0, not null.
        foreach (var t in nodoImpuestos?.Element(cfdi + "Traslados")?.Elements(cfdi + "Traslado") ?? Enumerable.Empty<XElement>())
            impuestos.Add(new ImpuestoCfdi("Traslado", Req(t, "Impuesto"), Opt(t, "TipoFactor"),
                DecOpt(t, "TasaOCuota"), DecOpt(t, "Importe") ?? 0));
        // Retentions are stored with no TipoFactor or rate, so both are passed as null.
        foreach (var r in nodoImpuestos?.Element(cfdi + "Retenciones")?.Elements(cfdi + "Retencion") ?? Enumerable.Empty<XElement>())
            impuestos.Add(new ImpuestoCfdi("Retención", Req(r, "Impuesto"), null, null, DecOpt(r, "Importe") ?? 0));

        // Read before building the record because its value decides whether the fuel statement is
        // read.
        string tipoComprobante = Req(root, "TipoDeComprobante");

        // El estado de cuenta de combustible solo se lee en CFDI de ingreso.
        var combustible = tipoComprobante == "I" ? LectorCombustible.Leer(root) : null;

        // Fecha, SubTotal, Total, both Rfc values and FechaTimbrado are required and throw if
        // absent; other attributes become null, except Version and four stamp fields, which fall
        // back to empty strings. The UUID is rewritten through Guid, so a lower-case or
        // brace-wrapped value comes out as upper-case hyphenated text.
        return new CfdiCompleto(
            Version: Opt(root, "Version") ?? "",
            Serie: Opt(root, "Serie"),
            Folio: Opt(root, "Folio"),
            Fecha: Fecha(Req(root, "Fecha")),
            TipoComprobante: tipoComprobante,
            FormaPago: Opt(root, "FormaPago"),
            MetodoPago: Opt(root, "MetodoPago"),
            CondicionesDePago: Opt(root, "CondicionesDePago"),
            Moneda: Opt(root, "Moneda"),
            TipoCambio: Opt(root, "TipoCambio"),
            LugarExpedicion: Opt(root, "LugarExpedicion"),
            Subtotal: Dec(root, "SubTotal"),
            Descuento: DecOpt(root, "Descuento"),
            Total: Dec(root, "Total"),
            RfcEmisor: Req(emisor, "Rfc"),
            NombreEmisor: Opt(emisor, "Nombre"),
            RegimenFiscalEmisor: Opt(emisor, "RegimenFiscal"),
            RfcReceptor: Req(receptor, "Rfc"),
            NombreReceptor: Opt(receptor, "Nombre"),
            UsoCfdi: Opt(receptor, "UsoCFDI"),
            NoCertificado: Opt(root, "NoCertificado"),
            SelloCfd: Opt(root, "Sello"),

            Conceptos: conceptos,
            Impuestos: impuestos,

            Timbre: new TimbreCfdi(
                Uuid: guid.ToString().ToUpperInvariant(),
                FechaTimbrado: Fecha(Req(tfd, "FechaTimbrado")),
                RfcProvCertif: Opt(tfd, "RfcProvCertif") ?? "",
                SelloCfd: Opt(tfd, "SelloCFD") ?? "",
                NoCertificadoSat: Opt(tfd, "NoCertificadoSAT") ?? "",
                SelloSat: Opt(tfd, "SelloSAT") ?? ""),

            Exportacion: Opt(root, "Exportacion"),
            RegimenFiscalReceptor: Opt(receptor, "RegimenFiscalReceptor"),
            DomicilioFiscalReceptor: Opt(receptor, "DomicilioFiscalReceptor"),
            Relacionados: relacionados,
            Pagos: LectorPagosCfdi.Leer(root),
            Nomina: LectorNominaCfdi.Leer(root),
            Combustible: combustible);
    }

    private static string? Opt(XElement e, string nombre) => e.Attribute(nombre)?.Value;

    private static string Req(XElement e, string nombre) =>
        Opt(e, nombre) ?? throw new FormatException($"El CFDI no tiene el atributo '{nombre}' en <{e.Name.LocalName}>.");

    /// <summary>
    /// Invariant culture means "." is the decimal separator, so "1234.50" parses to 1234.50;
    /// malformed text throws FormatException.
    /// </summary>
    private static decimal Dec(XElement e, string nombre) =>
        decimal.Parse(Req(e, nombre), CultureInfo.InvariantCulture);

    private static decimal? DecOpt(XElement e, string nombre) =>
        Opt(e, nombre) is { } v ? decimal.Parse(v, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// With DateTimeStyles.None, a value that has no offset keeps Kind Unspecified, and unparseable
    /// text throws FormatException.
    /// </summary>
    private static DateTime Fecha(string valor) =>
        DateTime.Parse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None);
}
