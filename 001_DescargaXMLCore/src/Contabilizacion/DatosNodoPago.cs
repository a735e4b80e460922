/*
 * Immutable record holding NumNodoPago, a decimal Monto and an optional CtaBeneficiario.
 */
namespace DescargaXML.Core.Contabilizacion;

public sealed record DatosNodoPago(int NumNodoPago, decimal Monto, string? CtaBeneficiario);
