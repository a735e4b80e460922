/*
 * Bundles a company id, its RFC, several read-only lists and a set of generic RFCs into one
 * positional record with init-only properties.
 */
namespace DescargaXML.Core.Contabilizacion;

using System.Collections.Generic;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

/// <summary>
/// Record equality compares these collections by reference, not by their contents.
/// </summary>
public sealed record ContextoValidacionPolizas(
    int EmpresaId,
    string RfcEmpresa,
    IReadOnlyList<CfdiDescargado> Cfdis,
    IReadOnlyList<CuentaCatalogoContable> Catalogo,
    IReadOnlyList<ProveedorContable> Proveedores,
    IReadOnlyList<PolizaCfdiConId> PolizasExistentes,
    IReadOnlySet<string> RfcGenericos,
    IReadOnlyList<SegmentoNegocioContable> Segmentos);
