using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Un renglón del resumen: total de saldo por contraparte y moneda,
/// desglosado por antigüedad de vencimiento.
/// </summary>
public sealed record RenglonResumenEstadoCuenta(
    string RfcContraparte,
    string NombreContraparte,
    string Moneda,
    int Facturas,
    decimal Total,
    decimal Pagado,
    decimal Notas,
    decimal Saldo,
    decimal De0a30,
    decimal De31a60,
    decimal De61a90,
    decimal Mas90);

/// <summary>
/// Documento de una contraparte, ligado a una factura por su UUID, que se reporta aparte del detalle de facturas.
/// </summary>
public sealed record DocumentoSinFactura(
    string RfcContraparte,
    string UuidFactura,
    DateTime Fecha,
    string Tipo,
    string? SerieFolio,
    string UuidDocumento,
    decimal? Importe,
    string? Moneda);

/// <summary>
/// Resultado del estado de cuenta: resumen (<see cref="Resumen"/>), detalle de facturas
/// (<see cref="Facturas"/>) y documentos que se reportan aparte (<see cref="SinFactura"/>).
/// </summary>
public sealed record ResultadoEstadoCuenta(
    IReadOnlyList<RenglonResumenEstadoCuenta> Resumen,
    IReadOnlyList<FacturaEstadoCuenta> Facturas,
    IReadOnlyList<DocumentoSinFactura> SinFactura);
