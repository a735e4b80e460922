namespace DescargaXML.Instalador.Pasos;

/// <summary>Resultado de validar el puerto del sitio: si se puede usar (Puerto) o el motivo (Error, con Sugerido un puerto libre).</summary>
public sealed record ResultadoPuerto(int? Puerto, string? Error, int? Sugerido);
