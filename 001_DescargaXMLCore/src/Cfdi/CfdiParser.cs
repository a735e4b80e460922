using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Extrae los datos principales de un CFDI 4.0 (o de un Comprobante de la 3.3).
/// No valida el sello: el XML se asume auténtico. Los documentos sin
/// <c>TimbreFiscalDigital</c> se rechazan.
/// </summary>
public static partial class CfdiParser
{
    /// <summary>Clave del SAT del concepto de anticipo, tal cual la trae el CFDI.</summary>
    public const string ClaveAnticipo = "84111506";

    /// <summary>
    /// These namespaces are fixed, unlike the root's namespace, so the stamp, payment and payroll
    /// nodes are found under both 3.3 and 4.0 roots.
    /// </summary>
    private static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    private static readonly XNamespace Pagos20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Pagos10 = "http://www.sat.gob.mx/Pagos";
    private static readonly XNamespace Nomina12 = "http://www.sat.gob.mx/nomina12";

    public static CfdiDatos Parse(Stream xml)
    {
        XElement raiz = XDocument.Load(xml).Root
                        ?? throw new FormatException("El XML está vacío.");

        // Only the local name is checked, so a Comprobante under any namespace passes.
        if (raiz.Name.LocalName != "Comprobante")
        {
            throw new FormatException(
                $"El XML no es un CFDI: el elemento raíz es <{raiz.Name.LocalName}>.");
        }

        // Emisor, Receptor, Impuestos and Conceptos are looked up in the root's own namespace,
        // which lets one path read both versions.
        XNamespace ns = raiz.Name.Namespace;

        XElement emisor = raiz.Element(ns + "Emisor")
                          ?? throw new FormatException("El CFDI no tiene nodo Emisor.");
        XElement receptor = raiz.Element(ns + "Receptor")
                            ?? throw new FormatException("El CFDI no tiene nodo Receptor.");

        // The first stamp found anywhere in the tree is used. A stamp without UUID throws through
        // Atributo.
        string uuid = Atributo(
                          raiz.Descendants(Tfd + "TimbreFiscalDigital").FirstOrDefault()
                          ?? throw new FormatException("El CFDI no tiene TimbreFiscalDigital: no está timbrado."),
                          "UUID");

        if (!Guid.TryParse(uuid, out Guid guid))
        {
            // The value is cut to 64 characters so an oversized attribute cannot swell the error
            // message.
            string recortado = uuid.Length > 64 ? uuid[..64] + "..." : uuid;
            throw new FormatException($"El UUID '{recortado}' del TimbreFiscalDigital no tiene formato de GUID válido.");
        }

        XElement? impuestos = raiz.Element(ns + "Impuestos");
        // Only the first Nomina feeds the totals, while the payment date looks at every receipt.
        XElement? nomina = raiz.Descendants(Nomina12 + "Nomina").FirstOrDefault();
        (decimal? Pagos, decimal? MontoTotalTraslados) datosPagos = LeerPagos(raiz);
        decimal? pagos = datosPagos.Pagos;
        decimal? montoTotalTraslados = datosPagos.MontoTotalTraslados;

        string tipoComprobante = Atributo(raiz, "TipoDeComprobante");
        string? moneda = AtributoOpcional(raiz, "Moneda");
        decimal? tipoCambio = DecimalTolerante(raiz, "TipoCambio");
        string? serie = Recortar(AtributoOpcional(raiz, "Serie"), 25);
        string? folio = Recortar(AtributoOpcional(raiz, "Folio"), 40);
        // For payment vouchers the payment nodes' form of payment wins, and the root attribute is
        // the fallback.
        string? formaPago = tipoComprobante == "P"
            ? LectorImpuestos.FormaPagoDePagos(raiz) ?? AtributoOpcional(raiz, "FormaPago")
            : AtributoOpcional(raiz, "FormaPago");

        DatosPago? pago = tipoComprobante == "P"
            ? LectorPagos.Leer(raiz, pagos)
            : null;

        // Una factura de anticipo es un ingreso cuyo solo concepto es el anticipo del SAT.
        bool esAnticipo = tipoComprobante == "I" && LeerAnticipo(raiz, ns);

        EstadoCuentaCombustible? combustible = tipoComprobante == "I"
            ? LectorCombustible.Leer(raiz)
            : null;
        IReadOnlyList<ImpuestoLeido> desglose = LectorImpuestos.Leer(raiz, tipoComprobante, moneda, tipoCambio);

        if (combustible is not null)
        {
            // Fuel taxes are merged into the breakdown already read, so this must run after
            // LectorImpuestos.Leer.
            desglose = LectorCombustible.SumarImpuestos(desglose, combustible, moneda, tipoCambio);
        }

        // SubTotal and Total are required, and a non-numeric value throws FormatException. Fuel
        // amounts are added when present.
        decimal subTotal = decimal.Parse(Atributo(raiz, "SubTotal"), CultureInfo.InvariantCulture)
                           + (combustible?.Subtotal ?? 0m);

        decimal total = decimal.Parse(Atributo(raiz, "Total"), CultureInfo.InvariantCulture)
                        + (combustible?.Total ?? 0m);

        (string? Numero, DateTime? Fecha) certificado = LectorCertificadoCfdi.Leer(
            AtributoOpcional(raiz, "NoCertificado"),
            AtributoOpcional(raiz, "Certificado"));

        // Unlike DecimalTolerante, a non-numeric value here throws.
        decimal? totalTraslados = DecimalOpcional(impuestos, "TotalImpuestosTrasladados");

        if (combustible is not null)
        {
            // With fuel data the result is never null: missing Impuestos counts as 0 before the
            // fuel sum is added.
            totalTraslados = (totalTraslados ?? 0m) + combustible.SumaTraslados;
        }

        // The UUID is re-rendered from the parsed Guid as 36 uppercase hyphenated characters,
        // whatever casing or braces came in. Fecha has no offset, so its Kind is Unspecified. The
        // unnamed argument counts concepts carrying CuentaPredial and is 0 when Conceptos is
        // missing. RegistroPatronal is read only for payroll, and a blank value becomes null.
        return new(
            Uuid: guid.ToString().ToUpperInvariant(),
            RfcEmisor: Atributo(emisor, "Rfc"),
            RfcReceptor: Atributo(receptor, "Rfc"),
            Fecha: DateTime.Parse(
                Atributo(raiz, "Fecha"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None),
            Total: total,
            TipoComprobante: tipoComprobante,
            Subtotal: subTotal,
            ImpuestosTrasladados: totalTraslados,
            ImpuestosRetenidos: DecimalOpcional(impuestos, "TotalImpuestosRetenidos"),
            FormaPago: formaPago,
            MetodoPago: AtributoOpcional(raiz, "MetodoPago"),
            Moneda: moneda,
            NombreEmisor: AtributoOpcional(emisor, "Nombre"),
            NombreReceptor: AtributoOpcional(receptor, "Nombre"),
            TipoCambio: tipoCambio,
            NominaPercepciones: DecimalTolerante(nomina, "TotalPercepciones"),
            NominaOtrosPagos: DecimalTolerante(nomina, "TotalOtrosPagos"),
            NominaDeducciones: DecimalTolerante(nomina, "TotalDeducciones"),
            PagoMontoMxn: pagos,
            PagoIvaTrasladadoMxn: montoTotalTraslados,
            Impuestos: desglose,
            Serie: serie,
            Folio: folio,
            Relaciones: LectorRelaciones.Leer(raiz),
            Pago: pago,
            NominaFechaPago: LeerFechaPagoNomina(raiz),
            UsoCfdi: Recortar(AtributoOpcional(receptor, "UsoCFDI"), 10),
            EsAnticipo: esAnticipo,
            RegimenFiscalEmisor: Recortar(AtributoOpcional(emisor, "RegimenFiscal"), 3),
            Combustible: combustible,
            Pedimentos: LectorPedimentos.Leer(raiz, Atributo(emisor, "Rfc"), tipoComprobante),
            RegimenFiscalReceptor: Recortar(AtributoOpcional(receptor, "RegimenFiscalReceptor"), 3),
            raiz.Element(ns + "Conceptos")?.Elements(ns + "Concepto")
                .Count(c => c.Element(ns + "CuentaPredial") != null) ?? 0,
            Conceptos: LeerConceptos(raiz, tipoComprobante),
            RegistroPatronal: tipoComprobante == "N"
                ? Recortar(Vacio(nomina?.Element(Nomina12 + "Emisor")?.Attribute("RegistroPatronal")?.Value?.Trim()), 20)
                : null,
            NoCertificado: certificado.Numero,
            CertificadoVenceUtc: certificado.Fecha);
    }

    /// <summary>
    /// Reconoce la factura de anticipo del SAT: exactamente un concepto 84111506,
    /// con unidad ACT y cantidad 1.
    /// </summary>
    private static bool LeerAnticipo(XElement raiz, XNamespace ns)
    {
        // Any exception while matching means "not an advance", never a failed parse.
        try
        {
            // Missing Conceptos gives an empty list, and so false.
            var conceptos = raiz.Element(ns + "Conceptos")?.Elements(ns + "Concepto").ToList()
                            ?? [];

            // El anticipo debe ser el único concepto del comprobante.
            if (conceptos.Count != 1)
            {
                return false;
            }

            // ClaveProdServ is compared case-sensitively, ClaveUnidad is not. Cantidad "1.000000"
            // parses to 1m and matches.
            XElement concepto = conceptos[0];

            // El cotejo es exacto: clave 84111506, unidad ACT y cantidad 1.
            // Trim quita los espacios de xs:token.
            bool esAnticipo = string.Equals(AtributoOpcional(concepto, "ClaveProdServ")?.Trim(), ClaveAnticipo, StringComparison.Ordinal)
                              && string.Equals(AtributoOpcional(concepto, "ClaveUnidad")?.Trim(), "ACT", StringComparison.OrdinalIgnoreCase)
                              && decimal.TryParse(
                                   AtributoOpcional(concepto, "Cantidad")?.Trim(),
                                   NumberStyles.Number,
                                   CultureInfo.InvariantCulture,
                                   out decimal cantidad)
                              && cantidad == 1m;

            return esAnticipo;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Conceptos de ingresos, egresos y traslados; los de pagos y nóminas no se guardan.
    /// </summary>
    private static IReadOnlyList<ConceptoCfdi> LeerConceptos(XElement raiz, string tipoComprobante) =>
        tipoComprobante is "I" or "E" or "T" ? LectorConceptos.Leer(raiz) : [];

    /// <summary>
    /// La nómina guarda la fecha de pago por recibo: va la máxima de los recibos.
    /// Un recibo con una fecha ilegible no tumba la lectura.
    /// </summary>
    private static DateTime? LeerFechaPagoNomina(XElement raiz)
    {
        // Missing or unreadable FechaPago values are dropped rather than failing the whole
        // document.
        List<DateTime> fechas = raiz.Descendants(Nomina12 + "Nomina")
            .Select(n => AtributoOpcional(n, "FechaPago"))
            .Select(v => DateTime.TryParse(v, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime f) ? f : (DateTime?)null)
            .Where(f => f.HasValue)
            .Select(f => f!.Value)
            .ToList();

        // Null when there is no Nomina or no readable date.
        return fechas.Count > 0 ? fechas.Max() : null;
    }

    /// <summary>
    /// Vacío es lo mismo que ausente: una columna no guarda una cadena vacía.
    /// </summary>
    private static string? Vacio(string? valor) =>
        string.IsNullOrEmpty(valor) ? null : valor;

    /// <summary>
    /// Longer values are cut, not rejected: 30 characters with a maximum of 25 keep the first 25.
    /// </summary>
    private static string? Recortar(string? valor, int longitudMaxima) =>
        valor is null ? null
            : valor.Length <= longitudMaxima ? valor
            : valor[..longitudMaxima];

    private static string Atributo(XElement elemento, string nombre) =>
        AtributoOpcional(elemento, nombre)
        ?? throw new FormatException($"El CFDI no tiene el atributo '{nombre}' en <{elemento.Name.LocalName}>.");

    /// <summary>
    /// The exact name is tried first, then the lowercase-initial variant ("Rfc" then "rfc"). nombre
    /// must not be empty.
    /// </summary>
    private static string? AtributoOpcional(XElement elemento, string nombre) =>
        elemento.Attribute(nombre)?.Value
        // tolera el atributo escrito con la inicial en minúscula
        ?? elemento.Attribute(char.ToLowerInvariant(nombre[0]) + nombre[1..])?.Value;

    /// <summary>
    /// Null element or missing attribute gives null. An empty or non-numeric value throws
    /// FormatException.
    /// </summary>
    private static decimal? DecimalOpcional(XElement? elemento, string nombre)
    {
        if (elemento is null)
        {
            return null;
        }

        string? valor = AtributoOpcional(elemento, nombre);

        return valor is null ? null : decimal.Parse(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Igual que <see cref="DecimalOpcional"/>, pero un valor vacío o no numérico
    /// se toma como ausente. Así lee los totales de la nómina: hay CFDI de nómina
    /// que salen con un valor vacío.
    /// </summary>
    private static decimal? DecimalTolerante(XElement? elemento, string nombre)
    {
        if (elemento is null)
        {
            return null;
        }

        string? valor = AtributoOpcional(elemento, nombre);

        if (string.IsNullOrEmpty(valor))
        {
            return null;
        }

        // NumberStyles.Number with invariant culture accepts sign, whitespace and thousands
        // separators but no exponent: "1,234.50" gives 1234.50.
        return decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal convertido)
            ? convertido
            : null;
    }

    /// <summary>
    /// Devuelve el total de los pagos y la suma de los traslados de IVA 16 y 8
    /// del nodo Totales.
    /// </summary>
    private static (decimal? Pagos, decimal? MontoTotalTraslados) LeerPagos(XElement raiz)
    {
        // Pagos 2.0 (CFDI 4.0)
        if (raiz.Descendants(Pagos20 + "Pagos").FirstOrDefault() is { } pagos20)
        {
            // Totales may be missing. DecimalTolerante then yields null and the per-Pago sum is
            // used.
            XElement? totales = pagos20.Element(Pagos20 + "Totales");

            // MontoTotalPagos del Totales; si falta, la suma de los Pago en MXN.
            decimal? pagos = DecimalTolerante(totales, "MontoTotalPagos")
                ?? SumaDePagos(pagos20, Pagos20);

            decimal? iva16 = DecimalTolerante(totales, "TotalTrasladosImpuestoIVA16");
            decimal? iva8 = DecimalTolerante(totales, "TotalTrasladosImpuestoIVA8");
            // Null only when both are absent. With one present the other counts as 0, so IVA16 160
            // and no IVA8 gives 160.
            decimal? montoTotalTraslados = iva16.HasValue || iva8.HasValue
                ? (iva16 ?? 0m) + (iva8 ?? 0m)
                : null;

            return (pagos, montoTotalTraslados);
        }

        // Pagos 1.0 (CFDI 3.3): esos nodos no traen totales de traslados.
        if (raiz.Descendants(Pagos10 + "Pagos").FirstOrDefault() is { } pagos10)
        {
            return (SumaDePagos(pagos10, Pagos10), null);
        }

        return (null, null);
    }

    /// <summary>
    /// Suma el Monto de cada Pago llevándolo a MXN con su TipoCambioP. Un Pago
    /// cuyo importe, moneda o tipo de cambio no se puede leer anula la suma.
    /// </summary>
    private static decimal? SumaDePagos(XElement pagos, XNamespace ns)
    {
        decimal suma = 0m;
        // leido separates "no readable Pago" (null) from a genuine sum of 0.
        bool leido = false;

        foreach (XElement pago in pagos.Elements(ns + "Pago"))
        {
            string? importe = AtributoOpcional(pago, "Monto");

            if (string.IsNullOrEmpty(importe))
            {
                continue;
            }

            // Un importe vacío se salta; uno que no es número anula la suma.
            // En MXN no hace falta el tipo de cambio.
            if (!decimal.TryParse(importe, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal importeDecimal))
            {
                return null;
            }

            string? moneda = AtributoOpcional(pago, "MonedaP");

            // A Pago without MonedaP voids the whole sum, even when it is in pesos.
            if (string.IsNullOrEmpty(moneda))
            {
                return null;
            }

            if (!moneda.Equals("MXN", StringComparison.OrdinalIgnoreCase))
            {
                string? tipoCambio = AtributoOpcional(pago, "TipoCambioP");

                if (string.IsNullOrEmpty(tipoCambio))
                {
                    return null;
                }

                // A zero or negative rate voids the sum.
                if (!decimal.TryParse(tipoCambio, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal cambio)
                    || cambio <= 0m)
                {
                    return null;
                }

                // Se redondea a 2 decimales, AwayFromZero.
                suma += Math.Round(importeDecimal * cambio, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Peso amounts are added unrounded.
                suma += importeDecimal;
            }

            leido = true;
        }

        return leido ? suma : null;
    }
}
