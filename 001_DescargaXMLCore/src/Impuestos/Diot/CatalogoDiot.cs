/*
 * Holds the fixed DIOT catalogs (RFC format, operation codes per third-party type, operation names
 * and the c_Pais country list) and converts country codes between two and three letters against
 * that list. OperacionValida goes through OperacionesValidas, while NombreOperacion reads the
 * separate Nombres table. Two-to-three-letter conversion asks .NET's RegionInfo on each call. The
 * reverse direction uses a map built once, lazily, by probing every two-letter combination. Every
 * country result is filtered through Paises, so a code outside the catalog yields null even when
 * the runtime knows it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Catálogos y validaciones del DIOT: país, operaciones y formato de RFC.
/// <para>
/// El país usa ISO 3166‑1 alfa‑3 en mayúsculas («MEX», «USA»). La conversión desde alfa‑2 sale de
/// <c>RegionInfo.ThreeLetterISORegionName</c> de .NET y solo se aceptan las claves del catálogo
/// <see cref="Paises"/>.
/// </para>
/// </summary>
public static class CatalogoDiot
{
    /// <summary>RFC genérico para residentes en el extranjero.</summary>
    public const string RfcExtranjeroGenerico = "XEXX010101000";

    /// <summary>Operación 07 = Importación de bienes o servicios.</summary>
    public const string OperacionImportacion = "07";

    /// <summary>RFC de operaciones con el público en general.</summary>
    public const string RfcGlobal = "XAXX010101000";

    /// <summary>
    /// The pattern is 3 or 4 letters (A–Z, &amp; or Ñ), then 6 digits, then 3 alphanumerics, so 12
    /// or 13 characters in all; "XEXX010101000" is 4 + 6 + 3 = 13 and matches. IgnoreCase is not
    /// set, and nothing trims or uppercases the input before matching. Lowercase letters or
    /// surrounding spaces therefore make RfcConFormatoValido return false, so callers must
    /// normalize the RFC first.
    /// </summary>
    private static readonly Regex FormatoRfc = new("^[A-Z&Ñ]{3,4}[0-9]{6}[A-Z0-9]{3}$",
        RegexOptions.CultureInvariant);

    /// <summary>Valida el formato estructural del RFC (personas físicas de 13 y morales de 12 caracteres).</summary>
    public static bool RfcConFormatoValido(string? rfc) => rfc is not null && FormatoRfc.IsMatch(rfc);

    /// <summary>Operaciones que admite cada tipo de tercero.</summary>
    public static IReadOnlyList<string> OperacionesValidas(TipoTerceroDiot tipo) => tipo switch
    {
        TipoTerceroDiot.Extranjero => new[] { "02", "03", OperacionImportacion, "85" },
        TipoTerceroDiot.Global => new[] { "87" },
        _ => new[] { "02", "03", "06", "08", "85" },
    };

    /// <summary>Indica si <paramref name="operacion"/> es válida para el tipo de tercero dado.</summary>
    public static bool OperacionValida(TipoTerceroDiot tipo, string? operacion) =>
        operacion is not null && OperacionesValidas(tipo).Contains(operacion);

    /// <summary>Descripción del tipo de operación; <paramref name="operacion"/> si no existe en el catálogo.</summary>
    public static string NombreOperacion(string operacion) =>
        Nombres.TryGetValue(operacion, out var nombre) ? nombre : operacion;

    /// <summary>
    /// Holds a name for every code OperacionesValidas can return ("02", "03", "06", "07", "08",
    /// "85", "87"). A code added there without an entry here is shown by NombreOperacion as the
    /// bare code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Nombres =
        new Dictionary<string, string>
        {
            ["02"] = "Enajenación de bienes",
            ["03"] = "Prestación de servicios profesionales",
            ["06"] = "Uso o goce temporal de bienes",
            ["07"] = "Importación de bienes o servicios",
            ["08"] = "Importación por transferencia virtual",
            ["85"] = "Otros",
            ["87"] = "Operaciones globales",
        };

    /// <summary>
    /// Convierte una clave ISO 3166‑1 alfa‑2 (<c>US</c>) a la clave alfa‑3 del catálogo (<c>USA</c>).
    /// Una clave alfa‑3 se devuelve tal cual si está en el catálogo. Null si la clave no existe o el
    /// catálogo no la cubre.
    /// </summary>
    public static string? PaisDesdeIso2(string? clave)
    {
        // Null becomes the empty string, which has length 0 and falls through to null below.
        // Trimming and uppercasing let " mx " be handled as "MX".
        var iso = (clave ?? "").Trim().ToUpperInvariant();
        // The try is for the RegionInfo constructor, which throws ArgumentException for a name the
        // runtime does not recognize.
        try
        {
            // A three-letter input is taken as already alpha-3 and only checked against Paises,
            // with no RegionInfo lookup. For example, "mex" returns "MEX", and "ZZZ" returns "ZZZ"
            // because it is a catalog key.
            if (iso.Length == 3)
                return Paises.ContainsKey(iso) ? iso : null;
            // Any other length, including empty, is rejected before RegionInfo is built, so longer
            // culture-style names never reach it.
            if (iso.Length != 2)
                return null;
            // Traced: "US" builds the region, ThreeLetterISORegionName gives "USA", which is a key
            // in Paises, so "USA" is returned.
            var info = new RegionInfo(iso);
            var alfa3 = info.ThreeLetterISORegionName.ToUpperInvariant();
            // A region the runtime knows but the catalog lacks still yields null.
            return Paises.ContainsKey(alfa3) ? alfa3 : null;
        }
        catch (ArgumentException)
        {
            // No está en el catálogo de .NET.
            return null;
        }
    }

    /// <summary>
    /// La clave alfa‑2 de un país dada su clave alfa‑3 del catálogo; es el inverso de
    /// <see cref="PaisDesdeIso2"/>. Una clave alfa‑2 válida se devuelve tal cual.
    /// </summary>
    public static string? Iso2DesdePais(string? clave)
    {
        // Uses the same normalization as PaisDesdeIso2, so null and blank input end as null.
        var p = (clave ?? "").Trim().ToUpperInvariant();
        // A two-letter input is checked by PaisDesdeIso2 and returned uppercased only if it maps
        // to a catalog country. This keeps the two methods agreeing on which codes are valid.
        if (p.Length == 2)
            return PaisDesdeIso2(p) is not null ? p : null;
        if (p.Length != 3)
            return null;
        // Reading Value builds the map on the first call only. Catalog keys that no two-letter
        // region produced are absent from the map, so they return null here.
        return Iso2PorPais.Value.TryGetValue(p, out var iso2) ? iso2 : null;
    }

    // Inversa de RegionInfo.ThreeLetterISORegionName: recorre las 676 claves alfa‑2 posibles.
    // Lazy porque construir cada RegionInfo tiene costo y solo se paga si se usa.
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Iso2PorPais =
        new(ConstruirIso2PorPais);

    /// <summary>
    /// Runs only through the Lazy above, after the static initializers have finished. Static fields
    /// are initialized in textual order, so if this ran eagerly in that field initializer it would
    /// see Paises, declared further down, still null.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ConstruirIso2PorPais()
    {
        // Keys are catalog alpha-3 codes and values are two-letter codes, both uppercase and
        // compared ordinally.
        var mapa = new Dictionary<string, string>(StringComparer.Ordinal);
        // The nested loops enumerate "AA" through "ZZ" in alphabetical order, 26 × 26 = 676
        // candidates.
        for (var u = 'A'; u <= 'Z'; u++)
        {
            for (var d = 'A'; d <= 'Z'; d++)
            {
                var iso2 = $"{u}{d}";
                // Each candidate gets its own try, so an unknown name skips just that pair instead
                // of ending the loop.
                try
                {
                    var region = new RegionInfo(iso2);
                    var alfa3 = region.ThreeLetterISORegionName.ToUpperInvariant();
                    // Only regions whose alpha-3 code is in Paises are kept. If two two-letter
                    // codes report the same alpha-3, TryAdd keeps the first one reached in loop
                    // order instead of throwing on the duplicate key.
                    if (Paises.ContainsKey(alfa3))
                        mapa.TryAdd(alfa3, region.TwoLetterISORegionName.ToUpperInvariant());
                }
                catch (ArgumentException)
                {
                    // No es una región ISO 3166‑1 en este runtime; no contribuye nada.
                }
            }
        }
        // The Lazy publishes this dictionary once, and every later call shares the same instance
        // through the read-only interface.
        return mapa;
    }

    /// <summary>Países del catálogo c_Pais del SAT/Anexo 20 (claves ISO 3166‑1 alfa‑3).</summary>
    public static readonly IReadOnlyDictionary<string, string> Paises =
        new Dictionary<string, string>
        {
            ["AFG"] = "Afganistán", ["ALA"] = "Islas Aland", ["ALB"] = "Albania", ["DEU"] = "Alemania",
            ["AND"] = "Andorra", ["AGO"] = "Angola", ["AIA"] = "Anguila", ["ATA"] = "Antártida",
            ["ATG"] = "Antigua y Barbuda", ["SAU"] = "Arabia Saudita", ["DZA"] = "Argelia",
            ["ARG"] = "Argentina", ["ARM"] = "Armenia", ["ABW"] = "Aruba", ["AUS"] = "Australia",
            ["AUT"] = "Austria", ["AZE"] = "Azerbaiyán", ["BHS"] = "Bahamas (las)",
            ["BGD"] = "Bangladés", ["BRB"] = "Barbados", ["BHR"] = "Baréin", ["BEL"] = "Bélgica",
            ["BLZ"] = "Belice", ["BEN"] = "Benín", ["BMU"] = "Bermudas", ["BLR"] = "Bielorrusia",
            ["MMR"] = "Myanmar", ["BOL"] = "Bolivia, Estado Plurinacional de",
            ["BIH"] = "Bosnia y Herzegovina", ["BWA"] = "Botsuana", ["BRA"] = "Brasil",
            ["BRN"] = "Brunéi Darussalam", ["BGR"] = "Bulgaria", ["BFA"] = "Burkina Faso",
            ["BDI"] = "Burundi", ["BTN"] = "Bután", ["CPV"] = "Cabo Verde", ["KHM"] = "Camboya",
            ["CMR"] = "Camerún", ["CAN"] = "Canadá", ["QAT"] = "Catar",
            ["BES"] = "Bonaire, San Eustaquio y Saba", ["TCD"] = "Chad", ["CHL"] = "Chile",
            ["CHN"] = "China", ["CYP"] = "Chipre", ["COL"] = "Colombia", ["COM"] = "Comoras",
            ["PRK"] = "Corea (la República Democrática Popular", ["KOR"] = "Corea (la República de)",
            ["CIV"] = "Côte d'Ivoire", ["CRI"] = "Costa Rica", ["HRV"] = "Croacia", ["CUB"] = "Cuba",
            ["CUW"] = "Curaçao", ["DNK"] = "Dinamarca", ["DMA"] = "Dominica", ["ECU"] = "Ecuador",
            ["EGY"] = "Egipto", ["SLV"] = "El Salvador", ["ARE"] = "Emiratos Árabes Unidos (Los)",
            ["ERI"] = "Eritrea", ["SVK"] = "Eslovaquia", ["SVN"] = "Eslovenia", ["ESP"] = "España",
            ["USA"] = "Estados Unidos (los)", ["EST"] = "Estonia", ["ETH"] = "Etiopía",
            ["PHL"] = "Filipinas (las)", ["FIN"] = "Finlandia", ["FJI"] = "Fiyi",
            ["FRA"] = "Francia", ["GAB"] = "Gabón", ["GMB"] = "Gambia (La)", ["GEO"] = "Georgia",
            ["GHA"] = "Ghana", ["GIB"] = "Gibraltar", ["GRD"] = "Granada", ["GRC"] = "Grecia",
            ["GRL"] = "Groenlandia", ["GLP"] = "Guadalupe", ["GUM"] = "Guam",
            ["GTM"] = "Guatemala", ["GUF"] = "Guayana Francesa", ["GGY"] = "Guernsey",
            ["GIN"] = "Guinea", ["GNB"] = "Guinea-Bisáu", ["GNQ"] = "Guinea Ecuatorial",
            ["GUY"] = "Guyana", ["HTI"] = "Haití", ["HND"] = "Honduras", ["HKG"] = "Hong Kong",
            ["HUN"] = "Hungría", ["IND"] = "India", ["IDN"] = "Indonesia", ["IRQ"] = "Irak",
            ["IRN"] = "Irán (la República Islámica de)", ["IRL"] = "Irlanda",
            ["BVT"] = "Isla Bouvet", ["IMN"] = "Isla de Man", ["CXR"] = "Isla de Navidad",
            ["NFK"] = "Isla Norfolk", ["ISL"] = "Islandia", ["CYM"] = "Islas Caimán (las)",
            ["CCK"] = "Islas Cocos (Keeling)", ["COK"] = "Islas Cook (las)",
            ["FRO"] = "Islas Feroe (las)", ["SGS"] = "Georgia del sur y las islas sandwich del",
            ["HMD"] = "Isla Heard e Islas McDonald", ["FLK"] = "Islas Malvinas [Falkland] (las)",
            ["MNP"] = "Islas Marianas del Norte (las)", ["MHL"] = "Islas Marshall (las)",
            ["PCN"] = "Pitcairn", ["SLB"] = "Islas Salomón (las)",
            ["TCA"] = "Islas Turcas y Caicos (las)", ["UMI"] = "Islas de Ultramar Menores de Estados",
            ["VGB"] = "Islas Vírgenes (Británicas)", ["VIR"] = "Islas Vírgenes (EE.UU.)",
            ["ISR"] = "Israel", ["ITA"] = "Italia", ["JAM"] = "Jamaica", ["JPN"] = "Japón",
            ["JEY"] = "Jersey", ["JOR"] = "Jordania", ["KAZ"] = "Kazajistán", ["KEN"] = "Kenia",
            ["KGZ"] = "Kirguistán", ["KIR"] = "Kiribati", ["KWT"] = "Kuwait",
            ["LAO"] = "Lao, (la) República Democrática Popular", ["LSO"] = "Lesoto",
            ["LVA"] = "Letonia", ["LBN"] = "Líbano", ["LBR"] = "Liberia", ["LBY"] = "Libia",
            ["LIE"] = "Liechtenstein", ["LTU"] = "Lituania", ["LUX"] = "Luxemburgo",
            ["MAC"] = "Macao", ["MDG"] = "Madagascar", ["MYS"] = "Malasia", ["MWI"] = "Malaui",
            ["MDV"] = "Maldivas", ["MLI"] = "Malí", ["MLT"] = "Malta", ["MAR"] = "Marruecos",
            ["MTQ"] = "Martinica", ["MUS"] = "Mauricio", ["MRT"] = "Mauritania",
            ["MYT"] = "Mayotte", ["MEX"] = "México", ["FSM"] = "Micronesia (los Estados Federados de)",
            ["MDA"] = "Moldavia (la República de)", ["MCO"] = "Mónaco", ["MNG"] = "Mongolia",
            ["MNE"] = "Montenegro", ["MSR"] = "Montserrat", ["MOZ"] = "Mozambique",
            ["NAM"] = "Namibia", ["NRU"] = "Nauru", ["NPL"] = "Nepal", ["NIC"] = "Nicaragua",
            ["NER"] = "Níger (el)", ["NGA"] = "Nigeria", ["NIU"] = "Niue", ["NOR"] = "Noruega",
            ["NCL"] = "Nueva Caledonia", ["NZL"] = "Nueva Zelanda", ["OMN"] = "Omán",
            ["NLD"] = "Países Bajos (los)", ["PAK"] = "Pakistán", ["PLW"] = "Palaos",
            ["PSE"] = "Palestina, Estado de", ["PAN"] = "Panamá", ["PNG"] = "Papúa Nueva Guinea",
            ["PRY"] = "Paraguay", ["PER"] = "Perú", ["PYF"] = "Polinesia Francesa",
            ["POL"] = "Polonia", ["PRT"] = "Portugal", ["PRI"] = "Puerto Rico",
            ["GBR"] = "Reino Unido (el)", ["CAF"] = "República Centroafricana (la)",
            ["CZE"] = "República Checa (la)", ["MKD"] = "Macedonia (la antigua República",
            ["COG"] = "Congo", ["COD"] = "Congo (la República Democrática del)",
            ["DOM"] = "República Dominicana (la)", ["REU"] = "Reunión", ["RWA"] = "Ruanda",
            ["ROU"] = "Rumania", ["RUS"] = "Rusia, (la) Federación de",
            ["ESH"] = "Sahara Occidental", ["WSM"] = "Samoa", ["ASM"] = "Samoa Americana",
            ["BLM"] = "San Bartolomé", ["KNA"] = "San Cristóbal y Nieves", ["SMR"] = "San Marino",
            ["MAF"] = "San Martín (parte francesa)", ["SPM"] = "San Pedro y Miquelón",
            ["VCT"] = "San Vicente y las Granadinas",
            ["SHN"] = "Santa Helena, Ascensión y Tristán de", ["LCA"] = "Santa Lucía",
            ["STP"] = "Santo Tomé y Príncipe", ["SEN"] = "Senegal", ["SRB"] = "Serbia",
            ["SYC"] = "Seychelles", ["SLE"] = "Sierra leona", ["SGP"] = "Singapur",
            ["SXM"] = "Sint Maarten (parte holandesa)", ["SYR"] = "Siria, (la) República Árabe",
            ["SOM"] = "Somalia", ["LKA"] = "Sri Lanka", ["SWZ"] = "Suazilandia",
            ["ZAF"] = "Sudáfrica", ["SDN"] = "Sudán (el)", ["SSD"] = "Sudán del Sur",
            ["SWE"] = "Suecia", ["CHE"] = "Suiza", ["SUR"] = "Surinam", ["SJM"] = "Svalbard y Jan Mayen",
            ["THA"] = "Tailandia", ["TWN"] = "Taiwán (Provincia de China)",
            ["TZA"] = "Tanzania, República Unida de", ["TJK"] = "Tayikistán",
            ["IOT"] = "Territorio Británico del Océano Índico (el)",
            ["ATF"] = "Territorios Australes Franceses (los)", ["TLS"] = "Timor-Leste",
            ["TGO"] = "Togo", ["TKL"] = "Tokelau", ["TON"] = "Tonga",
            ["TTO"] = "Trinidad y Tobago", ["TUN"] = "Túnez", ["TKM"] = "Turkmenistán",
            ["TUR"] = "Turquía", ["TUV"] = "Tuvalu", ["UKR"] = "Ucrania", ["UGA"] = "Uganda",
            ["URY"] = "Uruguay", ["UZB"] = "Uzbekistán", ["VUT"] = "Vanuatu",
            ["VAT"] = "Santa Sede[Estado de la Ciudad del",
            ["VEN"] = "Venezuela, República Bolivariana de", ["VNM"] = "Viet Nam",
            ["WLF"] = "Wallis y Futuna", ["YEM"] = "Yemen", ["DJI"] = "Yibuti", ["ZMB"] = "Zambia",
            ["ZWE"] = "Zimbabue", ["ZZZ"] = "Otro",
        };
}
