namespace DescargaXML.Core.Servicios;

/// <summary>Las reglas del nombre de una base SQL Server.</summary>
public static class NombreBaseContable
{
    /// <summary>
    /// Un nombre de base es válido si no está vacío y solo lleva letras ASCII,
    /// números y guiones bajos. Se valida antes de usar el nombre en una
    /// consulta.
    /// </summary>
    public static bool EsValido(string nombre) =>
        !string.IsNullOrEmpty(nombre) && nombre.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}
