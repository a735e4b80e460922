using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Modificaciones manuales sobre las decisiones automáticas del motor. Distingue
/// &quot;no se tocó&quot; de &quot;actualización nula&quot;: un campo con <c>null</c> significa
/// que no hay override y se respeta la decisión automática.
/// </summary>
/// <param name="QuitarTratamiento">Si es <c>true</c>, deja <c>TratamientoPpd</c> en NULL; es la única forma de limpiar el campo.</param>
public sealed record CambioDecisionIva(
    bool? Incluir = null,
    DestinoIva? Destino = null,
    decimal? Porcentaje = null,
    bool? FueraDelFactor = null,
    TratamientoNotaPpd? TratamientoNotaPpd = null,
    bool QuitarTratamiento = false,
    string? Nota = null);
