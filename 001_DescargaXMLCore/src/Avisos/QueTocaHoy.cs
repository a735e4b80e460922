namespace DescargaXML.Core.Avisos;

/// <summary>Qué toca enviar hoy en un resumen de avisos</summary>
public enum QueTocaHoy
{
    /// <summary>Nada, según el día y la frecuencia</summary>
    Nada = 0,
    /// <summary>Resumen completo: incluye medianos y bajos</summary>
    Resumen = 1,
    /// <summary>Solo envía si hay altos sin avisar</summary>
    SoloAltos = 2
}
