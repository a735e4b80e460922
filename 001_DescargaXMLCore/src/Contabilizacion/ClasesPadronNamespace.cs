/*
 * Immutable records that carry padrón data for accounting: an IVA rate with its base amount, a
 * CFDI regime, and supplier and client entries; being records, they compare by value.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

public sealed record TasaIvaVista(TasaIvaPadron Tasa, decimal Base);
public sealed record RegimenCfdi(string Regimen, bool ConRetencionIsr);

/// <summary>
/// CodigoPostal is the only optional parameter and defaults to null, so callers may leave it out.
/// </summary>
public sealed record DatosPadronProveedor(
    string Rfc, string Nombre, string CodigoPersona, bool PersonaExistente,
    TipoTerceroDiot TipoTercero, string TipoOperacion, string IdFiscal, string NombreExtranjero,
    string Pais, bool TasaIva16, bool TasaIva8, bool TasaIva0, bool TasaIvaExento,
    string TasaAsumida, string Faltante, string CodigoPostal = null);

public sealed record DatosPadronCliente(
    string Rfc, string Nombre, string CodigoPersona, bool PersonaExistente,
    string CodigoPostal, System.DateTime FechaRegistro, string Faltante);
