/*
 * Fixed SAT catalogs for CFDI fields, each a dictionary from key text to description, plus
 * Describir, which turns a key into "key description" or null. UsoCfdi and MetodoPago are not
 * stored here: each read returns the dictionary held in Reportes.CatalogoSat, so both names always
 * expose the same entries. Every stored catalog is built once, when the class is first used, and
 * is exposed only through IReadOnlyDictionary.
 */
namespace DescargaXML.Core.Cfdi;

/// <summary>Catálogos del SAT para el CFDI: clave → descripción.</summary>
public static class CatalogoCfdi
{
    /// <summary>
    /// Keys use the default ordinal comparer. Describir trims the key but changes nothing else, so
    /// "  601 " gives "601 General de Ley Personas Morales", while "601a" or an empty key gives
    /// null. The indexer-style initializer silently overwrites a repeated key instead of throwing,
    /// so a code listed twice keeps only its last description.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RegimenFiscal = new Dictionary<string, string>
    {
        ["601"] = "General de Ley Personas Morales",
        ["603"] = "Personas Morales con Fines no Lucrativos",
        ["605"] = "Sueldos y Salarios e Ingresos Asimilados a Salarios",
        ["606"] = "Arrendamiento",
        ["607"] = "Régimen de Enajenación o Adquisición de Bienes",
        ["608"] = "Demás ingresos",
        ["609"] = "Consolidación",
        ["610"] = "Residentes en el Extranjero sin Establecimiento Permanente en México",
        ["611"] = "Ingresos por Dividendos (socios y accionistas)",
        ["612"] = "Personas Físicas con Actividades Empresariales y Profesionales",
        ["614"] = "Ingresos por intereses",
        ["615"] = "Régimen de los ingresos por obtención de premios",
        ["616"] = "Sin obligaciones fiscales",
        ["620"] = "Sociedades Cooperativas de Producción que optan por diferir sus ingresos",
        ["621"] = "Incorporación Fiscal",
        ["622"] = "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras",
        ["623"] = "Opcional para Grupos de Sociedades",
        ["624"] = "Coordinados",
        ["625"] = "Régimen de las Actividades Empresariales con ingresos a través de Plataformas Tecnológicas",
        ["626"] = "Régimen Simplificado de Confianza",
        ["628"] = "Hidrocarburos",
        ["629"] = "De los Regímenes Fiscales Preferentes y de las Empresas Multinacionales",
        ["630"] = "Enajenación de acciones en bolsa de valores",
    };

    /// <summary>
    /// Two-digit keys with a leading zero: "04" matches, but a bare "4" does not, and Describir
    /// then returns null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TipoRelacion = new Dictionary<string, string>
    {
        ["01"] = "Nota de crédito de los documentos relacionados",
        ["02"] = "Nota de débito de los documentos relacionados",
        ["03"] = "Devolución de mercancía sobre facturas o traslados previos",
        ["04"] = "Sustitución de los CFDI previos",
        ["05"] = "Traslados de mercancías facturados previamente",
        ["06"] = "Factura generada por los traslados previos",
        ["07"] = "CFDI por aplicación de anticipo",
        ["08"] = "Factura generada por pagos en parcialidades",
        ["09"] = "Factura generada por pagos diferidos",
    };

    /// <summary>
    /// A property, not a field: every read goes to Reportes.CatalogoSat.UsosCfdi, so there is no
    /// second list to keep in step.
    /// </summary>
    public static IReadOnlyDictionary<string, string> UsoCfdi => Reportes.CatalogoSat.UsosCfdi;

    /// <summary>
    /// Forwards to Reportes.CatalogoSat.MetodosPago in the same way as UsoCfdi.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MetodoPago => Reportes.CatalogoSat.MetodosPago;

    /// <summary>
    /// Upper-case three-letter currency codes; only these are known, so any other code, or "usd" in
    /// lower case, gives null from Describir.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Moneda = new Dictionary<string, string>
    {
        ["MXN"] = "Peso Mexicano",
        ["USD"] = "Dólar americano",
        ["EUR"] = "Euro",
        ["CAD"] = "Dólar canadiense",
        ["GBP"] = "Libra esterlina",
        ["JPY"] = "Yen",
        ["CHF"] = "Franco suizo",
        ["CNY"] = "Yuan Renminbi",
        ["AUD"] = "Dólar australiano",
        ["NZD"] = "Dólar neozelandés",
        ["HKD"] = "Dólar de Hong Kong",
        ["SGD"] = "Dólar de Singapur",
        ["KRW"] = "Won",
        ["INR"] = "Rupia india",
        ["SEK"] = "Corona sueca",
        ["NOK"] = "Corona noruega",
        ["DKK"] = "Corona danesa",
        ["ARS"] = "Peso argentino",
        ["BRL"] = "Real brasileño",
        ["CLP"] = "Peso chileno",
        ["COP"] = "Peso colombiano",
        ["PEN"] = "Sol",
        ["UYU"] = "Peso uruguayo",
        ["GTQ"] = "Quetzal",
        ["XXX"] = "Sin moneda",
    };

    /// <summary>
    /// Two-digit keys, with the same leading-zero rule as TipoRelacion.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Exportacion = new Dictionary<string, string>
    {
        ["01"] = "No aplica",
        ["02"] = "Definitiva con clave A1",
        ["03"] = "Temporal",
        ["04"] = "Definitiva con clave distinta a A1 o cuando no existe enajenación en términos del CFF",
    };

    /// <summary>
    /// Three-digit tax keys: "002" gives "002 IVA", while "2" gives null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Impuesto = new Dictionary<string, string>
    {
        ["001"] = "ISR",
        ["002"] = "IVA",
        ["003"] = "IEPS",
    };

    /// <summary>
    /// A short list of unit keys, some of two characters and some of three; a unit outside it is
    /// described as null rather than raising an error.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Unidad = new Dictionary<string, string>
    {
        ["H87"] = "Pieza",
        ["E48"] = "Unidad de servicio",
        ["ACT"] = "Actividad",
        ["XUN"] = "Unidad",
        ["EA"] = "Elemento",
        ["C62"] = "Uno",
        ["KGM"] = "Kilogramo",
        ["GRM"] = "Gramo",
        ["TNE"] = "Tonelada",
        ["LTR"] = "Litro",
        ["MLT"] = "Mililitro",
        ["MTR"] = "Metro",
        ["CMT"] = "Centímetro",
        ["KMT"] = "Kilómetro",
        ["MTK"] = "Metro cuadrado",
        ["MTQ"] = "Metro cúbico",
        ["HUR"] = "Hora",
        ["MIN"] = "Minuto",
        ["DAY"] = "Día",
        ["WEE"] = "Semana",
        ["MON"] = "Mes",
        ["ANN"] = "Año",
        ["SET"] = "Conjunto",
        ["KT"] = "Kit",
        ["PR"] = "Par",
        ["XBX"] = "Caja",
        ["XPK"] = "Paquete",
        ["KWH"] = "Kilowatt hora",
        ["A9"] = "Tarifa",
        ["E51"] = "Trabajo",
        ["ZZ"] = "Mutuamente definido",
    };

    /// <summary>
    /// Keys run from "01" to "10" and then jump to the catch-all "99".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PeriodicidadPago = new Dictionary<string, string>
    {
        ["01"] = "Diario",
        ["02"] = "Semanal",
        ["03"] = "Catorcenal",
        ["04"] = "Quincenal",
        ["05"] = "Mensual",
        ["06"] = "Bimestral",
        ["07"] = "Unidad obra",
        ["08"] = "Comisión",
        ["09"] = "Precio alzado",
        ["10"] = "Decenal",
        ["99"] = "Otra periodicidad",
    };

    /// <summary>
    /// Same shape as PeriodicidadPago: "01" to "10" plus the catch-all "99".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TipoContrato = new Dictionary<string, string>
    {
        ["01"] = "Contrato de trabajo por tiempo indeterminado",
        ["02"] = "Contrato de trabajo para obra determinada",
        ["03"] = "Contrato de trabajo por tiempo determinado",
        ["04"] = "Contrato de trabajo por temporada",
        ["05"] = "Contrato de trabajo sujeto a prueba",
        ["06"] = "Contrato de trabajo con capacitación inicial",
        ["07"] = "Modalidad de contratación por pago de hora laborada",
        ["08"] = "Modalidad de trabajo por comisión laboral",
        ["09"] = "Modalidades de contratación donde no existe relación de trabajo",
        ["10"] = "Jubilación, pensión, retiro",
        ["99"] = "Otro contrato",
    };

    /// <summary>
    /// Keys "01" to "08" plus the catch-all "99".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TipoJornada = new Dictionary<string, string>
    {
        ["01"] = "Diurna",
        ["02"] = "Nocturna",
        ["03"] = "Mixta",
        ["04"] = "Por hora",
        ["05"] = "Reducida",
        ["06"] = "Continuada",
        ["07"] = "Partida",
        ["08"] = "Por turnos",
        ["99"] = "Otra jornada",
    };

    /// <summary>
    /// Single upper-case letters: Describir(TipoNomina, " E ") gives "E Nómina extraordinaria",
    /// while "e" gives null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TipoNomina = new Dictionary<string, string>
    {
        ["O"] = "Nómina ordinaria",
        ["E"] = "Nómina extraordinaria",
    };

    /// <summary>"clave descripción" ("G03 Gastos en general"); null si la clave viene vacía o no está en el catálogo.</summary>
    public static string? Describir(IReadOnlyDictionary<string, string> catalogo, string? clave)
        => !string.IsNullOrWhiteSpace(clave) && catalogo.TryGetValue(clave.Trim(), out var descripcion)
            ? clave.Trim() + " " + descripcion
            : null;
}
