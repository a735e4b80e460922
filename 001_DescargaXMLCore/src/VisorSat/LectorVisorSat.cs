using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.VisorSat;

/// <summary>Totales de un mes del cuadro de emitidas.</summary>
public sealed record ResumenFacturasMes(
    int Mes,
    string TipoComprobante,
    int Vigentes,
    int Canceladas,
    decimal SubTotal,
    decimal Total,
    decimal TrasIva,
    decimal RetIva,
    decimal RetIsr);

/// <summary>Lectura del estado disponible en BD (sin HTML).</summary>
public sealed record EstadoVisor(
    DateTime? ConsultadoUtc,
    DateOnly? FechaCorteSat,
    DateOnly? ActualizadoNominaSat,
    EstadoIntentoPortalSat? UltimoEstado,
    string? UltimoMensaje,
    DateTime? UltimoIntentoUtc);
