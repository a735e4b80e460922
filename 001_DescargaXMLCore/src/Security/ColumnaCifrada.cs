namespace DescargaXML.Core.Security;

/// <summary>Una columna de la base de datos que guarda información cifrada con la llave protegida.</summary>
public sealed record ColumnaCifrada(string Tabla, string Columna, string Descripcion);
