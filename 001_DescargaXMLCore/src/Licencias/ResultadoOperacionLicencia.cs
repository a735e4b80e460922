namespace DescargaXML.Core.Licencias;

/// <summary>
/// Resultado de una operación sobre la licencia.
/// <see cref="Exito"/> indica si la operación salió bien.
/// <see cref="Error"/> lleva el error legible cuando falló.
/// </summary>
public sealed record ResultadoOperacionLicencia(bool Exito, string? Error);
