/*
 * Reads the first nomina12 Nomina element found anywhere under the comprobante root into one
 * NominaCfdi, or returns null when there is none. Leer collects the header, Emisor, Receptor,
 * Percepciones, Deducciones and OtrosPagos through the helpers Opt, Dec and Fecha. A missing
 * element or attribute becomes null, empty text or zero. An attribute that is present but cannot
 * be parsed as a number or date throws from Leer.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Lee el complemento de nómina versión 1.2 (nomina12) de un comprobante.
/// Los importes se devuelven tal como vienen en el complemento, sin convertirlos.
/// </summary>
internal static class LectorNominaCfdi
{
    private static readonly XNamespace Nomina12 = "http://www.sat.gob.mx/nomina12";

    public static NominaCfdi? Leer(XElement raiz)
    {
        // Descendants finds the complement at any depth, such as inside Complemento; if several
        // Nomina elements exist, only the first is read.
        var n = raiz.Descendants(Nomina12 + "Nomina").FirstOrDefault();
        if (n is null) return null;

        // Any of these sections may be null; the helpers accept a null element and return null, so
        // a missing section leaves its fields empty instead of failing.
        var recep = n.Element(Nomina12 + "Receptor");
        var perc = n.Element(Nomina12 + "Percepciones");
        var ded = n.Element(Nomina12 + "Deducciones");

        var tipoNomina = Opt(n, "TipoNomina");
        var fechaPago = Fecha(n, "FechaPago");
        var inicio = Fecha(n, "FechaInicialPago");
        var fin = Fecha(n, "FechaFinalPago");
        var dias = Dec(n, "NumDiasPagados");
        var totalPerc = Dec(n, "TotalPercepciones");
        var totalDed = Dec(n, "TotalDeducciones");
        var totalOtrosPagos = Dec(n, "TotalOtrosPagos");

        var regPatronal = n.Element(Nomina12 + "Emisor") is { } em ? Opt(em, "RegistroPatronal") : null;

        var emp = new EmpleadoNomina(
            Opt(recep, "NumEmpleado"),
            Opt(recep, "Curp"),
            Opt(recep, "NumSeguridadSocial"),
            Fecha(recep, "FechaInicioRelLaboral"),
            Opt(recep, "TipoContrato"),
            Opt(recep, "TipoJornada"),
            Opt(recep, "Departamento"),
            Opt(recep, "Puesto"),
            Opt(recep, "PeriodicidadPago"),
            Dec(recep, "SalarioBaseCotApor"),
            Dec(recep, "SalarioDiarioIntegrado"),
            Opt(recep, "TipoRegimen"));

        var gravado = Dec(perc, "TotalGravado");
        var exento = Dec(perc, "TotalExento");
        var impRetenidos = Dec(ded, "TotalImpuestosRetenidos");
        var otrasDed = Dec(ded, "TotalOtrasDeducciones");

        // Missing type or concept text becomes an empty string and missing amounts become zero,
        // while Clave stays nullable.
        var percepciones = (perc?.Elements(Nomina12 + "Percepcion") ?? Enumerable.Empty<XElement>())
            .Select(p => new PercepcionNomina(
                Opt(p, "TipoPercepcion") ?? "", Opt(p, "Clave"), Opt(p, "Concepto") ?? "",
                Dec(p, "ImporteGravado") ?? 0m, Dec(p, "ImporteExento") ?? 0m,
                LeerHorasExtra(p))).ToList();

        var deducciones = (ded?.Elements(Nomina12 + "Deduccion") ?? Enumerable.Empty<XElement>())
            .Select(d => new DeduccionNomina(
                Opt(d, "TipoDeduccion") ?? "", Opt(d, "Clave"), Opt(d, "Concepto") ?? "",
                Dec(d, "Importe") ?? 0m)).ToList();

        var otros = (n.Element(Nomina12 + "OtrosPagos")?.Elements(Nomina12 + "OtroPago") ?? Enumerable.Empty<XElement>())
            .Select(o => new OtroPagoNomina(
                Opt(o, "TipoOtroPago") ?? "", Opt(o, "Clave"), Opt(o, "Concepto") ?? "",
                Dec(o, "Importe") ?? 0m,
                Dec(o.Element(Nomina12 + "SubsidioAlEmpleo"), "SubsidioCausado"))).ToList();

        return new NominaCfdi(tipoNomina, fechaPago, inicio, fin, dias, totalPerc, totalDed, totalOtrosPagos,
            regPatronal, emp, gravado, exento, impRetenidos, otrasDed, percepciones, deducciones, otros);
    }

    private static IReadOnlyList<HorasExtraNomina> LeerHorasExtra(XElement percepcion) =>
        (percepcion.Element(Nomina12 + "HorasExtras")?.Elements(Nomina12 + "HorasExtra")
         ?? Enumerable.Empty<XElement>())
        .Select(h => new HorasExtraNomina(
            Dec(h, "Dias") ?? 0m, Opt(h, "TipoHoras") ?? "",
            Dec(h, "HorasExtra") ?? 0m, Dec(h, "ImportePagado") ?? 0m)).ToList();

    /// <summary>
    /// Matches the attribute name exactly and returns the raw value without trimming; blank text is
    /// kept as is.
    /// </summary>
    private static string? Opt(XElement? e, string nombre) => e?.Attribute(nombre)?.Value;

    /// <summary>
    /// Parses with the invariant culture, so "1500.50" gives 1500.50, but a non-numeric or blank
    /// value throws FormatException.
    /// </summary>
    private static decimal? Dec(XElement? e, string nombre) =>
        Opt(e, nombre) is { } x ? decimal.Parse(x, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Parses with the invariant culture; a malformed or blank value throws FormatException.
    /// </summary>
    private static DateTime? Fecha(XElement? e, string nombre) =>
        Opt(e, nombre) is { } x ? DateTime.Parse(x, CultureInfo.InvariantCulture) : null;
}
