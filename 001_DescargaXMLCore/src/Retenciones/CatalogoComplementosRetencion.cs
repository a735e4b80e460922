namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Traducciones de nombres de local-name de los complementos CFDI Retenciones 2.0
/// al nombre oficial del complemento tal como lo presenta el portal del SAT.
/// Las keys son local-names sin prefijo. Si una key no existe, el caller
/// debe mostrar el local-name tal cual.
/// </summary>
public static class CatalogoComplementosRetencion
{
    /// <summary>
    /// Lookups ignore case, so "sectorfinanciero" still yields "Sector financiero". Keys must
    /// therefore differ by more than case, because the indexer initializer lets a later duplicate
    /// quietly replace an earlier one. A null nombreLocal makes the lookup throw rather than fall
    /// back.
    /// </summary>
    private static readonly Dictionary<string, string> Nombres = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Intereses"]                    = "Intereses",
        ["Dividendos"]                   = "Dividendos",
        ["Arrendamientoenfideicomiso"]   = "Arrendamiento en fideicomiso",
        ["EnajenaciondeAcciones"]        = "Enajenación de acciones",
        ["Fideicomisonoempresarial"]     = "Fideicomiso no empresarial",
        ["Intereseshipotecarios"]        = "Intereses hipotecarios",
        ["Operacionesconderivados"]      = "Operaciones con derivados",
        ["Pagosaextranjeros"]            = "Pagos a extranjeros",
        ["Planesderetiro"]               = "Planes de retiro",
        ["Premios"]                      = "Premios",
        ["SectorFinanciero"]             = "Sector financiero",
        ["ServiciosPlataformasTecnologicas"] = "Plataformas tecnológicas",
    };

    /// <summary>
    /// Devuelve el nombre oficial del complemento SAT. Si no existe
    /// traducción, devuelve nombreLocal sin modificar.
    /// </summary>
    public static string Nombre(string nombreLocal) =>
        Nombres.GetValueOrDefault(nombreLocal, nombreLocal);
}
