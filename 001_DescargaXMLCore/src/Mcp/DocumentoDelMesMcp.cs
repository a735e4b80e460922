namespace DescargaXML.Core.Mcp;

/// <summary>Un documento del portal ya obtenido en el mes en curso.</summary>
public sealed record DocumentoDelMesMcp(int Id, DateTime ObtenidoUtc, IReadOnlyDictionary<string, string> Datos);
