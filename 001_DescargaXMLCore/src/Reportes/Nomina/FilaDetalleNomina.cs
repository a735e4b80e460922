namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>Una fila de la hoja "Detalle": un renglón de un recibo.</summary>
public sealed record FilaDetalleNomina(
    string Uuid,
    DateTime FechaPago,
    string Nombre,
    string Rfc,
    string Regimen,
    string Seccion,
    string Tipo,
    string? Clave,
    string Concepto,
    decimal Gravado,
    decimal Exento,
    decimal Importe);
