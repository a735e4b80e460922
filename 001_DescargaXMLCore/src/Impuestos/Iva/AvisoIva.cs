/*
 * Immutable notice with a type, text and optional UUID, default null.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Impuestos.Iva;

public sealed record AvisoIva(TipoAvisoIva Tipo, string Texto, string Uuid = null);
