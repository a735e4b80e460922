/*
 * Immutable record of summed figures per product, unit, counterparty and direction.
 */
namespace DescargaXML.Core.Reportes;

public sealed record GrupoProducto(
    string Sentido,
    string ClaveProdServ,
    string Descripcion,
    string RfcContraparte,
    string NombreContraparte,
    string ClaveUnidad,
    int Cfdis,
    decimal Cantidad,
    decimal Facturado,
    decimal Notas,
    decimal IvaTrasladado)
{
    /// <summary>
    /// Recomputed on each read; e.g. Facturado 1000 and Notas 150 give 850.
    /// </summary>
    public decimal Neto => Facturado - Notas;
}
