/*
 * An immutable pairing of a text label with a decimal amount.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record TotalPagoCfdi(string Etiqueta, decimal Importe);
