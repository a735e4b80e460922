using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// El resultado que devuelve cada detector: un pendiente tal como se identificó esta
/// vuelta, todavía sin estado ni historial.
/// </summary>
/// <remarks>
/// El detector escribe la frase final tal y como la leerá el responsable.
/// </remarks>
/// <param name="Cierre">
/// La situación ya se resolvió: el detector lo marca para cerrar el pendiente guardado.
/// </param>
public sealed record PendienteDetectado(
    TipoPendiente Tipo,
    string Clave,
    int? Ejercicio,
    int? Periodo,
    SeveridadPendiente Severidad,
    string Motivo,
    string Enlace,
    DateOnly? Vencimiento = null,
    string? NotaCambio = null,
    bool Cierre = false);
