namespace DescargaXML.Core.Mcp;

/// <summary>Resultado de la conciliación silenciosa.</summary>
/// <param name="EmpresaId">Id de la empresa.</param>
/// <param name="Rfc">RFC de la empresa.</param>
/// <param name="Desde">Inicio del periodo.</param>
/// <param name="Hasta">Fin del periodo.</param>
/// <param name="Criterios">Criterios aplicados (excepciones y estatus añadidos/sustituidos).</param>
/// <param name="Avisos">Avisos útiles que no marcan la conciliación como no conciliada.</param>
/// <param name="Totales">Conteo por estado.</param>
/// <param name="Errores">Errores recientes de carga de vigentes según añadidos.</param>
public sealed record ConciliacionAddMcp(
    int EmpresaId,
    string Rfc,
    DateOnly Desde,
    DateOnly Hasta,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<EstadoConteoMcp> Totales,
    RenglonesMcp<ErrorCargaAddMcp> Errores);
