namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Documento relacionado dentro del detalle de una validación: el CFDI citado o que lo cita, con
/// su rol en la relación y, para los pagos, el desglose de la aplicación.
/// </summary>
public sealed record DocumentoRelacionadoValidacion(
    int? CfdiId,
    string Uuid,
    string Rol,
    DateTime? Fecha,
    decimal? TotalMxn,
    DetallePago? Pago = null,
    string? Tipo = null,
    string? Serie = null,
    string? Folio = null,
    bool? Cancelado = null);
