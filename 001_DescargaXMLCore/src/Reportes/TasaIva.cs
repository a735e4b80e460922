/*
 * Buckets for IVA rates: sixteen, eight, zero, exempt, or another rate.
 */
namespace DescargaXML.Core.Reportes;

public enum TasaIva
{
    Iva16,
    Iva8,
    Tasa0,
    Exento,
    OtraTasa
}
