namespace DescargaXML.Core.Reportes;

/// <summary>
/// Criterio de orden elegido por el cliente: viaja entero, clave y dirección.
/// </summary>
public sealed record OrdenElegido(string Clave, bool Desc);
