/*
 * Holds the result of one accounting read: its state, the providers found, error text and any base
 * warnings.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

using ProveedorContable = DescargaXML.Core.Servicios.ProveedorContable;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Avisos returns an empty list when no warnings were passed, so callers never get null.
/// </summary>
public sealed record ContabilidadLeida(EstadoContableDiot Estado, IReadOnlyList<ProveedorContable> Proveedores, string Error,
    IReadOnlyList<AvisoBaseContable> AvisosBases = null)
{ public IReadOnlyList<AvisoBaseContable> Avisos => AvisosBases ?? Array.Empty<AvisoBaseContable>(); }
