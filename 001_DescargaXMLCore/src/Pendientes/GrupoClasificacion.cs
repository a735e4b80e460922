namespace DescargaXML.Core.Pendientes;

/// <summary>Las tarjetas de una columna del tablero, en el orden en que llegaron.</summary>
public sealed record GrupoClasificacion(ColumnaTablero Columna, string Titulo, IReadOnlyList<TarjetaPendiente> Tarjetas);
