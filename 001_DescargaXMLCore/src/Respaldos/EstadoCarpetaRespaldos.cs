namespace DescargaXML.Core.Respaldos;

/// <summary>Cómo está la carpeta de respaldos: si existe, si se puede escribir y cuánto espacio le queda.</summary>
public sealed record EstadoCarpetaRespaldos(bool Existe, bool SePuedeEscribir, long? BytesLibres);
