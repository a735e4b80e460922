/*
 * Result records counting IVA changes, with a state or an invoice-not-downloaded flag.
 */
namespace DescargaXML.Core.Impuestos.Iva;

public sealed record ResultadoDecisionIva(int Cambios, bool FacturaNoDescargada = false);

public sealed record ResultadoMasivoIva(EstadoMasivoIva Estado, int Cambiados);
