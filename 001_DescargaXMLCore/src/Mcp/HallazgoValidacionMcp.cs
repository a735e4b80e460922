using System;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Un CFDI que coincide con una clave de validacion, con su estado de revision.
/// </summary>
public sealed record HallazgoValidacionMcp(
    int CfdiId,
    string Uuid,
    DateTime Fecha,
    string Tipo,
    string Serie,
    string Folio,
    string RfcContraparte,
    string NombreContraparte,
    decimal? TotalMxn,
    string Detalle,
    bool Revisado,
    string RevisadoPor,
    DateTime? RevisadoUtc,
    string Comentario);
