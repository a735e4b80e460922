using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// La tasa de un traslado de IVA: exento por su factor, el resto por su tasa exacta. Una tasa
/// ausente o distinta de 16, 8 y 0 % es otra tasa.
/// </summary>
public static class ClasificacionIva
{
    public static TasaIva Clasificar(CfdiImpuesto impuesto)
    {
        if (string.Equals(impuesto.TipoFactor?.Trim(), "Exento", StringComparison.OrdinalIgnoreCase))
        {
            return TasaIva.Exento;
        }

        return impuesto.TasaOCuota switch
        {
            0.16m => TasaIva.Iva16,
            0.08m => TasaIva.Iva8,
            0m => TasaIva.Tasa0,
            _ => TasaIva.OtraTasa
        };
    }
}
