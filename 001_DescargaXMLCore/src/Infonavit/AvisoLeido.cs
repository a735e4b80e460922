using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Infonavit;

/// <summary>Un renglón del Reporte de Avisos: un aviso de retención, modificación o suspensión.</summary>
public sealed record AvisoLeido(
    string Nss,
    string NumeroCredito,
    string Folio,
    ClasificacionAviso Clasificacion,
    string Motivo,
    DateOnly FechaAviso,
    string? TipoDescuento,
    decimal? Valor);
