namespace DescargaXML.Core.Contabilizacion;

/// <summary>Una generación previa (Uuid y fecha UTC en que se generó).</summary>
public sealed record GeneracionPrevia(string Uuid, DateTime FechaUtc);

/// <summary>
/// Resultado de la exclusión por generaciones previas: Uuids que se generan en el ciclo
/// actual (Incluidos), los que se descartan con la generación que los bloqueó (Excluidos)
/// y las generaciones previas encontradas (YaGenerados).
/// </summary>
public sealed record ResultadoExclusionGeneraciones(
    IReadOnlyList<string> Incluidos,
    IReadOnlyList<GeneracionPrevia> Excluidos,
    IReadOnlyList<GeneracionPrevia> YaGenerados);
