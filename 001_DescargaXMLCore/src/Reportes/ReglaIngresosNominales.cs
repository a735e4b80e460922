using System.Globalization;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Arma la clave con la que se amarran diferencias entre el puente y el diario:
/// ejercicio, mes y la diferencia redondeada a pesos.
/// </summary>
public static class ReglaIngresosNominales
{
    /// <summary>La diferencia máxima, en pesos, que todavía amarra.</summary>
    public static readonly decimal Tolerancia = 1m;

    public static string Clave(int ejercicio, int mes, decimal diferencia)
    {
        // Redondeo a pesos, con los medios hacia afuera.
        var de = decimal.Round(diferencia, 0, MidpointRounding.AwayFromZero);

        // With format "0" and the invariant culture, there is no thousands separator and no
        // decimals.
        var importe = de.ToString("0", CultureInfo.InvariantCulture);

        // Example: ejercicio 2024, mes 3, diferencia -2.5 gives "2024-03|-3".
        return string.Create(CultureInfo.InvariantCulture, $"{ejercicio:D4}-{mes:D2}|{importe}");
    }
}
