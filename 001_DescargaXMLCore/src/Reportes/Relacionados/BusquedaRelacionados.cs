using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Lote de candidatos que devuelve la búsqueda, ya recortado. <see cref="HayMas"/> avisa
/// cuando hubo más coincidencias que las devueltas.
/// </summary>
public sealed record BusquedaRelacionados(
    IReadOnlyList<DatosCfdiCadena> Coincidencias,
    bool HayMas)
{
    /// <summary>Sin resultados.</summary>
    public static readonly BusquedaRelacionados Vacia = new([], HayMas: false);
}

/// <summary>
/// Lo que leo de un CFDI al mostrarlo: identidad, fecha y los totales de referencia.
/// </summary>
public sealed record DatosCfdiCadena(
    int CfdiId,
    string Uuid,
    string TipoComprobante,
    string Serie,
    string Folio,
    DateTime Fecha,
    DateTime? FechaPago,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NombreReceptor,
    decimal Total,
    string Moneda,
    bool EsCancelado)
{
    /// <summary>Serie y folio unidos con guion; si falta cualquiera, solo el que haya.</summary>
    public string SerieFolio =>
        string.IsNullOrEmpty(Serie) || string.IsNullOrEmpty(Folio)
            ? Serie + Folio
            : Serie + "-" + Folio;

    /// <summary>
    /// La fecha por la que se ordena: la de pago cuando es un pago y la trae.
    /// </summary>
    public DateTime FechaOrden => TipoComprobante == "P" && FechaPago is { } p ? p : Fecha;
}
