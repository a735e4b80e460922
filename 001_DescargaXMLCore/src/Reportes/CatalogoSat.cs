/*
 * Holds SAT catalog tables as read-only dictionaries keyed by code, plus a set of generic RFCs and
 * an RFC pattern. The four Describir methods all go through one private helper. It trims and
 * uppercases the key before the lookup and puts the code in front of the matched description.
 * EsRfcValido normalises the text the same way before it applies the pattern.
 */
using System.Text.RegularExpressions;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Catálogos del SAT del comprobante (c_FormaPago, c_UsoCFDI, c_TipoDeComprobante, c_MetodoPago)
/// y la forma del RFC.
/// </summary>
public static class CatalogoSat
{
    /// <summary>
    /// Keys are zero-padded two-digit strings, so "1" does not match "01".
    /// </summary>
    public static IReadOnlyDictionary<string, string> FormasPago { get; } = new Dictionary<string, string>
    {
        ["01"] = "Efectivo",
        ["02"] = "Cheque nominativo",
        ["03"] = "Transferencia electrónica de fondos",
        ["04"] = "Tarjeta de crédito",
        ["05"] = "Monedero electrónico",
        ["06"] = "Dinero electrónico",
        ["08"] = "Vales de despensa",
        ["12"] = "Dación en pago",
        ["13"] = "Pago por subrogación",
        ["14"] = "Pago por consignación",
        ["15"] = "Condonación",
        ["17"] = "Compensación",
        ["23"] = "Novación",
        ["24"] = "Confusión",
        ["25"] = "Remisión de deuda",
        ["26"] = "Prescripción o caducidad",
        ["27"] = "A satisfacción del acreedor",
        ["28"] = "Tarjeta de débito",
        ["29"] = "Tarjeta de servicios",
        ["30"] = "Aplicación de anticipos",
        ["31"] = "Intermediario pagos",
        ["99"] = "Por definir",
    };

    /// <summary>
    /// Keys are stored uppercase because Describir uppercases the key before the lookup; a
    /// lowercase key here would never match.
    /// </summary>
    public static IReadOnlyDictionary<string, string> UsosCfdi { get; } = new Dictionary<string, string>
    {
        ["G01"] = "Adquisición de mercancías",
        ["G02"] = "Devoluciones, descuentos o bonificaciones",
        ["G03"] = "Gastos en general",
        ["I01"] = "Construcciones",
        ["I02"] = "Mobiliario y equipo de oficina por inversiones",
        ["I03"] = "Equipo de transporte",
        ["I04"] = "Equipo de cómputo y accesorios",
        ["I05"] = "Dados, troqueles, moldes, matrices y herramental",
        ["I06"] = "Comunicaciones telefónicas",
        ["I07"] = "Comunicaciones satelitales",
        ["I08"] = "Otra maquinaria y equipo",
        ["D01"] = "Honorarios médicos, dentales y gastos hospitalarios",
        ["D02"] = "Gastos médicos por incapacidad o discapacidad",
        ["D03"] = "Gastos funerales",
        ["D04"] = "Donativos",
        ["D05"] = "Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)",
        ["D06"] = "Aportaciones voluntarias al SAR",
        ["D07"] = "Primas por seguros de gastos médicos",
        ["D08"] = "Gastos de transportación escolar obligatoria",
        ["D09"] = "Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones",
        ["D10"] = "Pagos por servicios educativos (colegiaturas)",
        ["S01"] = "Sin efectos fiscales",
        ["CP01"] = "Pagos",
        ["CN01"] = "Nómina",
        ["P01"] = "Por definir",
    };

    public static IReadOnlyDictionary<string, string> TiposComprobante { get; } = new Dictionary<string, string>
    {
        ["I"] = "Ingreso",
        ["E"] = "Egreso",
        ["T"] = "Traslado",
        ["N"] = "Nómina",
        ["P"] = "Pago",
    };

    public static IReadOnlyDictionary<string, string> MetodosPago { get; } = new Dictionary<string, string>
    {
        ["PUE"] = "Pago en una sola exhibición",
        ["PPD"] = "Pago en parcialidades o diferido",
    };

    /// <summary>RFC genéricos: público en general (nacional) y residentes en el extranjero.</summary>
    public static IReadOnlySet<string> RfcGenericos { get; } = new HashSet<string> { "XAXX010101000", "XEXX010101000" };

    /// <summary>Persona moral (3 letras) o física (4 letras), fecha de 6 dígitos y homoclave de 3.</summary>
    private static readonly Regex Rfc = new("^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each wrapper only picks the catalog. Trimming, case handling and the unknown-key rule all
    /// live in Describir.
    /// </summary>
    public static string DescribirFormaPago(string? clave) => Describir(FormasPago, clave);
    public static string DescribirUsoCfdi(string? clave) => Describir(UsosCfdi, clave);
    public static string DescribirTipoComprobante(string? clave) => Describir(TiposComprobante, clave);
    public static string DescribirMetodoPago(string? clave) => Describir(MetodosPago, clave);

    /// <summary>The text ignores case and surrounding spaces.</summary>
    public static bool EsRfcValido(string? rfc) =>
        !string.IsNullOrWhiteSpace(rfc) && Rfc.IsMatch(rfc.Trim().ToUpperInvariant());

    /// <summary>
    /// "01" gives "01 Efectivo". A key not in the catalog is returned trimmed, and a blank one
    /// gives "".
    /// </summary>
    private static string Describir(IReadOnlyDictionary<string, string> catalogo, string? clave)
    {
        // Null becomes empty first, so null and blank keys both return "".
        var c = (clave ?? "").Trim();
        if (c.Length == 0) return "";
        // A match prints the uppercased key, so " g01 " gives "G01 Adquisición de mercancías". A
        // miss keeps the caller's casing, so "zz" comes back as "zz".
        return catalogo.TryGetValue(c.ToUpperInvariant(), out var texto) ? $"{c.ToUpperInvariant()} {texto}" : c;
    }
}
