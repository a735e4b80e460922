namespace DescargaXML.Core.Avisos;

/// <summary>Cómo terminó una corrida de avisos; <see cref="Motivo"/> dice por qué no se envió nada.</summary>
public sealed record ResultadoAvisos(int Enviados, int SinPendientes, int Errores, string? Motivo = null);
