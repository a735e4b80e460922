using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Envío de contabilidad leído del portal con sus acuses en PDF.
/// </summary>
public sealed record EnvioLeido(FilaContabilidad Fila, byte[]? PdfRecepcion, byte[]? PdfProcesamiento);

/// <summary>
/// Resultado de la consulta de contabilidad: envíos leídos, ejercicios consultados
/// y, si algo falló, el paso en que ocurrió.
/// </summary>
public sealed record ResultadoContabilidad(
    IReadOnlyList<EnvioLeido> Envios,
    IReadOnlyList<int> EjerciciosConsultados,
    int? PasoFallido,
    string Mensaje,
    string? CierreSesion = null)
{
    /// <summary>True si ningún paso falló.</summary>
    public bool Exito => !PasoFallido.HasValue;

    /// <summary>Crea un resultado sin envíos que indica el paso fallido.</summary>
    public static ResultadoContabilidad Fallo(int paso, string mensaje, string? cierre = null)
        => new(Array.Empty<EnvioLeido>(), Array.Empty<int>(), paso, mensaje, cierre);
}

/// <summary>
/// Parámetros de consulta del Visor: ejercicios a consultar.
/// </summary>
public sealed record ConsultaVisor(IReadOnlyList<int> Ejercicios);

/// <summary>
/// Respuesta JSON del listado de facturas del Visor para un ejercicio, sentido y tipo de comprobante.
/// </summary>
public sealed record RespuestaFacturasVisor(int Ejercicio, SentidoVisor Sentido, string TipoComprobante, string Json);

/// <summary>
/// Nómina del Visor leída para un ejercicio: HTML acumulado, detalle mensual y su PDF.
/// </summary>
public sealed record NominaVisorLeida(int Ejercicio, string HtmlAcumulado, string HtmlDetalleMensual, byte[] PdfDetalleMensual);
