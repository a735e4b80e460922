namespace DescargaXML.Core.Pendientes;

/// <summary>Resultado de una acción sobre varios pendientes: cuántos cambiaron, cuántos se omitieron y el mensaje para el usuario.</summary>
public sealed record ResultadoMasivo(bool Ok, int Aplicados, int Omitidos, string Mensaje);
