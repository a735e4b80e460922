/*
 * Defines the brand palette as hex colour strings. Each colour is available both as a constant and
 * through PorToken, under a lowercase hyphenated token name such as "brand-600".
 */
namespace DescargaXML.Core.Marca;

/// <summary>
/// Colores de la marca, accesibles por constante o por nombre de token.
/// </summary>
public static class ColoresMarca
{
    public const string Brand600 = "#1766B0";
    public const string Brand700 = "#124F8A";
    public const string Brand50 = "#EAF3FC";
    public const string Ink900 = "#14202E";
    public const string Gray200 = "#E1E6ED";
    public const string Gray100 = "#F4F6F9";
    public const string Gray600 = "#5F6B7D";
    public const string White = "#FFFFFF";
    public const string Danger100 = "#FDE2E2";
    public const string Danger900 = "#7F1D1D";
    public const string Warning100 = "#FEF3C7";
    public const string Warning900 = "#78350F";
    public const string Ok50 = "#E6F7F0";
    public const string Ok700 = "#086C4D";

    /// <summary>
    /// Each of the 14 constants appears once as a value. The dictionary uses the default string
    /// comparer, so lookups are case-sensitive and "Brand-600" finds nothing. It is built once,
    /// when the type is initialised.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PorToken { get; } =
        new Dictionary<string, string>
        {
            ["brand-600"] = Brand600,
            ["brand-700"] = Brand700,
            ["brand-50"] = Brand50,
            ["ink-900"] = Ink900,
            ["gray-200"] = Gray200,
            ["gray-100"] = Gray100,
            ["gray-600"] = Gray600,
            ["white"] = White,
            ["danger-100"] = Danger100,
            ["danger-900"] = Danger900,
            ["warning-100"] = Warning100,
            ["warning-900"] = Warning900,
            ["ok-50"] = Ok50,
            ["ok-700"] = Ok700,
        };
}
