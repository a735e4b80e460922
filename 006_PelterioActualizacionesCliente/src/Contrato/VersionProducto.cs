/*
 * Represents the product version as three integers compared field by field. It parses strict
 * major.minor.patch text and exposes the fixed 2.0.0 baseline that manifest validation enforces.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

using System.Globalization;

// Versiona el producto completo, no cada programa.
public readonly record struct VersionProducto(int Mayor, int Menor, int Parche) : IComparable<VersionProducto>
{
    public static readonly VersionProducto LineaBase = new(2, 0, 0);

    // Acepta solo tres números no negativos separados por puntos.
    public static bool TryParse(string? texto, out VersionProducto version)
    {
        // Every failing path leaves version at its default, 0.0.0.
        version = default;
        if (texto is null)
        {
            return false;
        }

        var trozos = texto.Split('.');
        if (trozos.Length != 3)
        {
            return false;
        }

        Span<int> numeros = stackalloc int[3];
        for (var i = 0; i < trozos.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and empty parts, so -1, +1 and 1..2 fail.
            // Leading zeros pass: 01.2.3 becomes 1.2.3, and that is how it prints. Values above
            // int.MaxValue also fail.
            if (!int.TryParse(trozos[i], NumberStyles.None, CultureInfo.InvariantCulture, out numeros[i]))
            {
                return false;
            }
        }

        version = new VersionProducto(numeros[0], numeros[1], numeros[2]);
        return true;
    }

    // Lanza una FormatException con el texto que falló, para llamadas en las que
    // un formato inválido es un error y no un caso a evaluar.
    public static VersionProducto Parse(string texto)
    {
        if (!TryParse(texto, out var resultado))
        {
            throw new FormatException($"Versión inválida: {texto}.");
        }

        return resultado;
    }

    public int CompareTo(VersionProducto otra)
    {
        // Tuple comparison orders by Mayor, then Menor, then Parche, so 2.10.0 is above 2.9.5.
        return (Mayor, Menor, Parche).CompareTo((otra.Mayor, otra.Menor, otra.Parche));
    }

    public static bool operator <(VersionProducto izquierda, VersionProducto derecha)
    {
        return izquierda.CompareTo(derecha) < 0;
    }

    public static bool operator >(VersionProducto izquierda, VersionProducto derecha)
    {
        return izquierda.CompareTo(derecha) > 0;
    }

    public static bool operator <=(VersionProducto izquierda, VersionProducto derecha)
    {
        return izquierda.CompareTo(derecha) <= 0;
    }

    public static bool operator >=(VersionProducto izquierda, VersionProducto derecha)
    {
        return izquierda.CompareTo(derecha) >= 0;
    }

    public override string ToString()
    {
        return $"{Mayor}.{Menor}.{Parche}";
    }
}
