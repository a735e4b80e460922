/*
 * Turns the bytes or stream of a CFDI de Retenciones 2.0 into one RetencionDatos record. After the
 * root is checked against the Ret namespace, Hijo and Requerido fetch the nodes and attributes
 * that must exist and throw FormatException when one is missing, while optional data is read with
 * casts that give null. The receiver may come as Nacional or Extranjero. Every complement other
 * than the digital stamp is reduced to its catalog name and to one triple per attribute. Numbers
 * and dates are parsed with the invariant culture.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Retenciones;

/// <summary>XML de una retención recibida (CFDI de Retenciones 2.0) en datos tipados.</summary>
public static class RetencionParser
{
    public static readonly XNamespace Ret = "http://www.sat.gob.mx/esquemas/retencionpago/2";

    private static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

    public static RetencionDatos Parse(byte[] xml) => Parse(new MemoryStream(xml));

    public static RetencionDatos Parse(Stream xml)
    {
        var raiz = XDocument.Load(xml).Root ?? throw new FormatException("El XML está vacío.");
        // XName equality includes the namespace, so a Retenciones root in another namespace or in
        // none is rejected.
        if (raiz.Name != Ret + "Retenciones")
            throw new FormatException($"No es un CFDI de retenciones 2.0 (raíz '{raiz.Name}').");

        var emisor = Hijo(raiz, "Emisor");
        // Receptor and its children are optional; with no Receptor the RFC, registration number
        // and receiver name all end up null.
        var receptor = raiz.Element(Ret + "Receptor");
        var nacional = receptor?.Element(Ret + "Nacional");
        var extranjero = receptor?.Element(Ret + "Extranjero");
        var periodo = Hijo(raiz, "Periodo");
        var totales = Hijo(raiz, "Totales");
        var complemento = raiz.Element(Ret + "Complemento");
        // A missing Complemento also ends here, because the null-conditional leaves timbre null.
        var timbre = complemento?.Element(Tfd + "TimbreFiscalDigital")
            ?? throw new FormatException("La retención no trae timbre fiscal digital.");

        // Complemento cannot be null at this point, because the stamp was found inside it.
        var complementosHijos = complemento!
            .Elements().Where(e => e.Name != Tfd + "TimbreFiscalDigital").ToList();

        // The UUID is stored in lower case, so "ABC…" and "abc…" produce the same value.
        string uuid = Requerido(timbre, "UUID").ToLowerInvariant();
        string version = Requerido(raiz, "Version");
        // A date that cannot be read throws FormatException from DateTime.Parse, not the message
        // from Requerido.
        DateTime fecha = DateTime.Parse(Requerido(raiz, "FechaExp"), CultureInfo.InvariantCulture);
        string cve = Requerido(raiz, "CveRetenc");
        string? desc = (string?)raiz.Attribute("DescRetenc");
        string emisorRfc = Requerido(emisor, "RfcE");
        string? emisorNombre = (string?)emisor.Attribute("NomDenRazSocE");
        string? receptorRfc = (string?)nacional?.Attribute("RfcR");
        string? numRegId = (string?)extranjero?.Attribute("NumRegIdTribR");
        // The name is taken from Nacional first and from Extranjero only when Nacional has none.
        string? receptorNombre = (string?)nacional?.Attribute("NomDenRazSocR")
            ?? (string?)extranjero?.Attribute("NomDenRazSocR");
        int mesIni = int.Parse(Requerido(periodo, "MesIni"), CultureInfo.InvariantCulture);
        int mesFin = int.Parse(Requerido(periodo, "MesFin"), CultureInfo.InvariantCulture);
        int ejercicio = int.Parse(Requerido(periodo, "Ejercicio"), CultureInfo.InvariantCulture);

        // A missing total becomes 0, so an absent attribute and an explicit "0" look the same
        // afterwards.
        decimal total = Dec(totales, "MontoTotOperacion") ?? 0;
        decimal grav = Dec(totales, "MontoTotGrav") ?? 0;
        decimal exen = Dec(totales, "MontoTotExent") ?? 0;
        decimal tot = Dec(totales, "MontoTotRet") ?? 0;

        // Each ImpRetenidos under Totales becomes one entry. BaseRet stays nullable, and a missing
        // MontoRet becomes 0.
        var impuestos = totales.Elements(Ret + "ImpRetenidos").Select(i => new ImpuestoRetenido(
            Dec(i, "BaseRet"),
            (string?)i.Attribute("ImpuestoRet")!,
            Dec(i, "MontoRet") ?? 0,
            (string?)i.Attribute("TipoPagoRet"))).ToList();

        // There is one name per complement element, in document order, and repeated complements
        // are kept.
        var nombresComp = complementosHijos
            .Select(e => CatalogoComplementosRetencion.Nombre(e.Name.LocalName)).ToList();

        // Cada dato del complemento, un atributo a la vez; sin interpretar ningún complemento en concreto.
        var atributos = complementosHijos.SelectMany(e => e.Attributes()
            .Where(a => !a.IsNamespaceDeclaration)
            .Select(a => new AtributoComplemento(
                CatalogoComplementosRetencion.Nombre(e.Name.LocalName), a.Name.LocalName, a.Value))).ToList();

        // A missing Sello becomes an empty string rather than null.
        string sello = (string?)raiz.Attribute("Sello") ?? string.Empty;
        string? nocert = (string?)raiz.Attribute("NoCertificado");
        var fechaTimbrado = timbre.Attribute("FechaTimbrado") is { } ft
            ? DateTime.Parse(ft.Value, CultureInfo.InvariantCulture) : (DateTime?)null;

        return new RetencionDatos(uuid, version, fecha, cve, desc,
            emisorRfc, emisorNombre, receptorRfc, numRegId, receptorNombre,
            mesIni, mesFin, ejercicio, total, grav, exen, tot, impuestos, nombresComp, atributos,
            sello, nocert, fechaTimbrado,
            (string?)timbre.Attribute("NoCertificadoSAT"),
            (string?)timbre.Attribute("SelloSAT"),
            (string?)timbre.Attribute("RfcProvCertif"));
    }

    private static XElement Hijo(XElement padre, string nombre) =>
        padre.Element(Ret + nombre) ?? throw new FormatException("Falta el nodo " + nombre + ".");

    private static string Requerido(XElement e, string atributo) =>
        (string?)e.Attribute(atributo) ?? throw new FormatException(
            $"Falta el atributo {atributo} en {e.Name.LocalName}.");

    /// <summary>
    /// NumberStyles.Number accepts a sign and thousands separators, so "1,234.50" gives 1234.50. An
    /// exponent such as "1E3" throws.
    /// </summary>
    private static decimal? Dec(XElement e, string atributo) =>
        e.Attribute(atributo) is { } a
            ? decimal.Parse(a.Value, NumberStyles.Number, CultureInfo.InvariantCulture)
            : null;
}
