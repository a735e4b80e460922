using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Determinación del tipo de operación y tipo de tercero a partir del RFC y del régimen fiscal
/// de los CFDI que emite el proveedor.
/// </summary>
public static class DeductorTerceroDiot
{
    /// <summary>
    /// Extranjero para el RFC genérico de extranjero, Global para <c>XAXX010101000</c> (operaciones
    /// con el público en general) y Nacional en otro caso.
    /// </summary>
    public static TipoTerceroDiot TipoTercero(string rfc) => rfc.Trim().ToUpperInvariant() switch
    {
        CatalogoDiot.RfcExtranjeroGenerico => TipoTerceroDiot.Extranjero,
        CatalogoDiot.RfcGlobal => TipoTerceroDiot.Global,
        _ => TipoTerceroDiot.Nacional,
    };

    /// <summary>
    /// Tipo de operación que se propone: 85 para extranjeros, 87 para el público en general y, para
    /// nacionales, 06 en arrendamiento (régimen 606), 03 en honorarios con retención de ISR
    /// (régimen 612) y 85 en otro caso.
    /// </summary>
    public static string TipoOperacion(TipoTerceroDiot tipo, string? regimen, bool conRetencionIsr) =>
        tipo switch
        {
            TipoTerceroDiot.Extranjero => "85",
            TipoTerceroDiot.Global => "87",
            _ => regimen switch
            {
                "606" => "06",
                "612" when conRetencionIsr => "03",
                _ => "85",
            },
        };
}
