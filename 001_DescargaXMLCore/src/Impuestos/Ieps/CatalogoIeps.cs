/*
 * Maps IEPS tax lines from CFDI data to a readable category name by matching the factor (Tasa or
 * Cuota) and the declared rate or quota against a fixed table of types, and optionally matching
 * the SAT product key against each type's key prefixes. Itemized lines and payment complements
 * both go through ParseFactor, then Candidatos, then Resolver, falling back to a "sin clasificar"
 * label that shows the value. Lines without an itemized tax use only the product key and return a
 * hedged "Posible …" label unless the matched type says the key alone decides. Table order
 * matters, because every lookup takes the first match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DescargaXML.Core.Impuestos.Ieps;

/// <summary>
/// Catálogo de tipos de IEPS.
/// </summary>
public static class CatalogoIeps
{
    /// <summary>
    /// Nombre que se usa cuando un factor Tasa se declara con tasa 0.
    /// </summary>
    public const string NombreTasaCero = "IEPS tasa 0%";

    /// <summary>
    /// Tolerancia para comparar tasas y cuotas declaradas con hasta seis decimales.
    /// </summary>
    private const decimal Tolerancia = 0.0000005m;

    /// <summary>
    /// Tipos de IEPS reconocidos.
    /// </summary>
    public static IReadOnlyList<TipoIeps> Tipos { get; } =
    [
        new("alcohol-14", "Alcohol hasta 14° 26.5%", FactorIeps.Tasa,
            [0.265m], ["50202201", "50202202", "50202203", "50202204", "50202205", "50202207",
                "50202208", "50202209", "50202210"], false, 0.265m, false, false),
        new("alcohol-20", "Alcohol de 14° a 20° 30%", FactorIeps.Tasa,
            [0.30m], [], false, 0.30m, false, false),
        new("alcohol-mas-20", "Alcohol de más de 20° 53%", FactorIeps.Tasa,
            [0.53m], ["50202206"], false, 0.53m, false, false),
        new("alcohol-50", "Alcohol y alcohol desnaturalizado 50%", FactorIeps.Tasa,
            [0.50m], [], false, 0.50m, false, false),
        new("tabaco-cigarros", "Cigarros, puros y tabacos labrados", FactorIeps.Tasa,
            [2.0m, 1.6m], ["50211502", "50211505"], false, null, false, false),
        new("tabaco-cigarros-cuota", "Cuota de cigarros, puros y tabacos labrados",
            FactorIeps.Cuota, [0.8516m], ["50211502", "50211505"], false, null, false, true),
        new("tabaco-puros-mano", "Puros hechos a mano 32%", FactorIeps.Tasa,
            [0.32m, 0.304m], [], false, 0.32m, false, false),
        new("nicotina", "Otros productos con nicotina 100%", FactorIeps.Tasa, [1.00m],
            [], false, null, false, false),
        new("nicotina-cuota", "Cuota de otros productos con nicotina", FactorIeps.Cuota,
            [0.8516m], [], false, null, false, false),
        new("energetizantes", "Bebidas energetizantes 25%", FactorIeps.Tasa, [0.25m],
            ["50202309"], false, 0.25m, false, false),
        new("gasolina-menor-91", "Gasolina menor a 91 octanos", FactorIeps.Cuota,
            [6.7001m], ["15101514"], true, null, true, false),
        new("gasolina-91-mas", "Gasolina de 91 octanos o más", FactorIeps.Cuota,
            [5.6579m], ["15101515"], true, null, true, true),
        new("diesel", "Diésel", FactorIeps.Cuota, [7.3634m], ["15101505"],
            true, null, true, false),
        new("combustibles-no-fosiles", "Combustibles no fósiles", FactorIeps.Cuota,
            [5.6579m], [], false, null, true, false),
        new("saborizada-azucar", "Bebida saborizada con azúcares", FactorIeps.Cuota,
            [3.0818m], ["50202306", "50202307", "50202308", "50202311", "50202309"], false, null, false, false),
        new("saborizada-edulcorante", "Bebida saborizada con edulcorantes", FactorIeps.Cuota,
            [1.5m], ["50202306", "50202307", "50202308", "50202311", "50202309"], false, null, false, false),
        new("fosil-propano", "Propano", FactorIeps.Cuota, [0.101248m],
            ["15111501", "15111510"], false, null, true, false),
        new("fosil-butano", "Butano", FactorIeps.Cuota, [0.131025m], [], false, null, true, false),
        new("fosil-gasolinas", "Gasolinas y gasavión (inciso H)", FactorIeps.Cuota, [0.177591m], [], false, null, true, false),
        new("fosil-turbosina", "Turbosina y otros kerosenos", FactorIeps.Cuota, [0.212108m],
            ["15101504"], false, null, true, false),
        new("fosil-diesel", "Diésel (inciso H)", FactorIeps.Cuota, [0.215491m],
            ["15101513"], false, null, true, false),
        new("fosil-combustoleo", "Combustóleo", FactorIeps.Cuota, [0.229975m],
            ["15101701"], false, null, true, false),
        new("fosil-coque-petroleo", "Coque de petróleo", FactorIeps.Cuota, [26.693m],
            ["15101512"], false, null, true, false),
        new("fosil-coque-carbon", "Coque de carbón", FactorIeps.Cuota, [62.5771m], [], false, null, true, false),
        new("fosil-carbon-mineral", "Carbón mineral", FactorIeps.Cuota, [47.1189m], [], false, null, true, false),
        new("fosil-otros", "Otros combustibles fósiles", FactorIeps.Cuota, [68.1134m], [], false, null, true, false),
        new("plaguicidas-cat-1-2", "Plaguicidas categorías 1 y 2 9%", FactorIeps.Tasa,
            [0.09m], ["10171700", "10171702", "51101800", "10191509"], false, 0.09m, false, false),
        new("plaguicidas-cat-3", "Plaguicidas categoría 3 7%", FactorIeps.Tasa, [0.07m],
            ["10171700", "10171702", "51101800", "10191509"], false, 0.07m, false, false),
        new("plaguicidas-cat-4", "Plaguicidas categoría 4 6%", FactorIeps.Tasa, [0.06m],
            ["10171700", "10171702", "51101800", "10191509"], false, 0.06m, false, false),
        new("alimentos", "Alimentos alta densidad calórica 8%", FactorIeps.Tasa, [0.08m],
            ["50192109", "50192110", "50192111", "50192112", "50192113", "50161813",
                "50161814", "50161815", "50161511", "50161512", "50181903", "50181905",
                "50181909", "50192303", "50192304", "50192301", "50192302", "50221201",
                "50221202"],
            false, 0.08m, false, true),
        new("videojuegos-fisicos", "Videojuegos violentos o para adulto en formato físico 8%", FactorIeps.Tasa, [0.08m],
            [], false, 0.08m, false, false),
        new("juegos", "Juegos con apuestas y sorteos 50%", FactorIeps.Tasa, [0.5m],
            ["90151900", "90151901", "93151609", "60141113"], false, 0.5m, false, true),
        new("telecomunicaciones", "Telecomunicaciones 3%", FactorIeps.Tasa, [0.03m],
            ["8116170", "81112101"], false, 0.03m, false, false),
        new("videojuegos-digitales", "Acceso o descarga de videojuegos violentos o para adulto 8%", FactorIeps.Tasa, [0.08m],
            [], false, 0.08m, false, false)
    ];

    /// <summary>
    /// Classifies an itemized IEPS line. Example: Tasa 0.08 matches three types (alimentos and both
    /// videojuegos entries), and key "50192109" picks alimentos because it is the only one of them
    /// with that prefix.
    /// </summary>
    public static string ClasificarDesglosado(string? tipoFactor, decimal? tasaOCuota, string? claveProdServ)
    {
        // Any factor other than tasa or cuota, such as "Exento", gives null here and takes the
        // unclassified path below.
        FactorIeps? factor = ParseFactor(tipoFactor);
        if (factor is null || tasaOCuota is null)
        {
            // The bare label carries no value because either the factor or the amount is missing.
            return "IEPS sin clasificar";
        }

        decimal v = tasaOCuota.Value;

        // Una tasa 0 se etiqueta aparte y se deja fuera de la comparación.
        if (factor == FactorIeps.Tasa && Math.Abs(v) <= Tolerancia)
        {
            // The check uses the absolute value, so a tiny negative rate within tolerance also
            // counts as zero. A Cuota of 0 is not special-cased: it finds no candidate and ends up
            // as "IEPS sin clasificar (cuota $0)".
            return NombreTasaCero;
        }

        // A blank key counts as no key, so only the Principal tie-break in Resolver can choose.
        // Trimming lets " 50202201" still match by prefix.
        string? clave = string.IsNullOrWhiteSpace(claveProdServ) ? null : claveProdServ.Trim();
        var tipo = Resolver(Candidatos(factor.Value, v), clave);

        // The value is shown as a percentage for Tasa, so a Tasa of 0.12 that matches nothing
        // yields "IEPS sin clasificar (tasa 12%)".
        return tipo?.Nombre ?? SinClasificar(factor.Value, v);
    }

    /// <summary>
    /// Guesses the type from the product key alone, returning null for a blank or unknown key.
    /// </summary>
    public static ClasificacionNoDesglosado? ClasificarNoDesglosado(string? claveProdServ)
    {
        if (string.IsNullOrWhiteSpace(claveProdServ))
        {
            return null;
        }

        string clave = claveProdServ.Trim();
        // This takes the first type in table order. Key "50202309" therefore resolves to
        // energetizantes, not a saborizada entry, and "10171700" resolves to plaguicidas-cat-1-2,
        // even though later entries list the same prefix.
        var tipo = Tipos.FirstOrDefault(t => AceptaClave(t, clave));
        if (tipo is null)
        {
            return null;
        }

        if (tipo.ClaveDecide)
        {
            // When the key alone is decisive, the plain name is returned and the final argument is
            // false.
            return new ClasificacionNoDesglosado(tipo, tipo.Nombre, false);
        }

        // Otherwise the name is hedged. Example: "Alimentos alta densidad calórica 8%" becomes
        // "Posible alimentos alta densidad calórica 8%", with true as the final argument.
        return new ClasificacionNoDesglosado(tipo, "Posible " + MinusculaInicial(tipo.Nombre), true);
    }

    /// <summary>
    /// Clasifica un IEPS de un complemento de pago, que no lleva clave de producto.
    /// </summary>
    public static string ClasificarPago(string? tipoFactor, decimal? tasaOCuota)
    {
        FactorIeps? factor = ParseFactor(tipoFactor);
        if (factor is null || tasaOCuota is null)
        {
            return "IEPS sin clasificar";
        }

        decimal v = tasaOCuota.Value;
        // This mirrors the zero-rate rule in ClasificarDesglosado.
        if (factor == FactorIeps.Tasa && Math.Abs(v) <= Tolerancia)
        {
            return NombreTasaCero;
        }

        // No key is available here, so ambiguous values such as Tasa 0.5 (alcohol-50 and juegos)
        // are decided only by which candidate is marked Principal.
        var tipo = Resolver(Candidatos(factor.Value, v), null);

        return tipo?.Nombre ?? SinClasificar(factor.Value, v);
    }

    /// <summary>
    /// El candidato preferido es el que admite la clave SAT. Solo cuando ninguno lo admite se
    /// recurre al marcado como principal, de modo que el desempate nunca anula una clave.
    /// </summary>
    private static TipoIeps? Resolver(List<TipoIeps> candidatos, string? clave)
    {
        // A lone candidate is returned without checking the key, so a key that disagrees with it
        // has no effect.
        if (candidatos.Count == 1)
        {
            return candidatos[0];
        }

        if (candidatos.Count == 0)
        {
            return null;
        }

        if (clave is not null)
        {
            // Among several candidates, the first one in table order whose prefixes accept the key
            // wins. Example: Cuota 0.8516 matches both tabaco-cigarros-cuota and nicotina-cuota,
            // and key "50211502" selects the tabaco entry.
            var porClave = candidatos.FirstOrDefault(t => AceptaClave(t, clave));
            if (porClave is not null)
            {
                return porClave;
            }
        }

        // If no candidate carries the Principal flag, the result is null and the caller falls back
        // to SinClasificar.
        return candidatos.FirstOrDefault(t => t.Principal);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " TASA " is read as Tasa. A null input
    /// yields null.
    /// </summary>
    private static FactorIeps? ParseFactor(string? tipoFactor) =>
        tipoFactor?.Trim().ToLowerInvariant() switch
        {
            "tasa" => FactorIeps.Tasa,
            "cuota" => FactorIeps.Cuota,
            _ => null
        };

    /// <summary>
    /// Matches on numeric value within Tolerancia, so 0.5m and 0.50m are equal. The result keeps
    /// declaration order, which Resolver relies on when it takes the first match.
    /// </summary>
    private static List<TipoIeps> Candidatos(FactorIeps factor, decimal v) =>
        Tipos.Where(t => t.Factor == factor && t.Valores.Any(x => Math.Abs(x - v) <= Tolerancia)).ToList();

    /// <summary>
    /// Entries are prefixes, compared ordinally, so the seven-character "8116170" accepts any key
    /// that begins with those digits. A type with an empty prefix list never accepts a key.
    /// </summary>
    private static bool AceptaClave(TipoIeps tipo, string clave) =>
        tipo.PrefijosClave.Any(p => clave.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// For Tasa the value is scaled to a percentage. For Cuota it is shown as a currency amount,
    /// for example "(cuota $1.23)".
    /// </summary>
    private static string SinClasificar(FactorIeps factor, decimal v) =>
        factor == FactorIeps.Tasa
            ? "IEPS sin clasificar (tasa " + Numero(v * 100m) + "%)"
            : "IEPS sin clasificar (cuota $" + Numero(v) + ")";

    /// <summary>
    /// Hasta diez decimales, sin notación científica ni dependencia de la cultura del sistema.
    /// </summary>
    private static string Numero(decimal v) =>
        v.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first character is lowered. An empty string is returned unchanged so that texto[0]
    /// is never read.
    /// </summary>
    private static string MinusculaInicial(string texto) =>
        texto.Length == 0 ? texto : char.ToLowerInvariant(texto[0]) + texto[1..];
}
