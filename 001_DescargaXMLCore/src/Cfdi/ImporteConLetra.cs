/*
 * Turns an amount into uppercase Spanish words for a printed legend. Convertir rounds the amount,
 * splits pesos from cents and picks the currency words; Letras splits off the millions,
 * EscribirMenorQueUnMillon splits off the thousands, and Grupo with DosDigitos spell each
 * three-digit group from the word tables. For example, 1,234.5 MXN gives "MIL DOSCIENTOS TREINTA Y
 * CUATRO PESOS 50/100 M.N.".
 */
using System.Globalization;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// El importe del CFDI, escrito con letra y en mayúsculas para la leyenda de la
/// impresión ("… PESOS 00/100 M.N.").
/// </summary>
public static class ImporteConLetra
{
    // Mayor importe admitido: Letras cubre hasta 999,999 millones.
    private const decimal Maximo = 999_999_999_999.99m;

    /// <summary>
    /// Indexed by values 0 to 29. Index 0 is empty so a zero part adds no word, and 21 reads
    /// VEINTIÚN, the form used before a noun.
    /// </summary>
    private static readonly string[] HastaVeintinueve =
    [
        "", "UN", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE",
        "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISÉIS", "DIECISIETE",
        "DIECIOCHO", "DIECINUEVE", "VEINTE", "VEINTIÚN", "VEINTIDÓS", "VEINTITRÉS",
        "VEINTICUATRO", "VEINTICINCO", "VEINTISÉIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE",
    ];

    private static readonly string[] Decenas =
        ["", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"];

    private static readonly string[] Centenas =
        ["", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS",
         "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS"];

    public static string Convertir(decimal importe, string moneda)
    {
        // The sign is dropped, so a negative amount reads like its positive value. Rounding first
        // keeps the cents exact.
        decimal monto = decimal.Round(Math.Abs(importe), 2, MidpointRounding.AwayFromZero);

        if (monto > Maximo)
        {
            throw new ArgumentOutOfRangeException(nameof(importe), importe,
                $"{nameof(ImporteConLetra)} solo admite importes de hasta {Maximo:N2}.");
        }

        long pesos = (long)Math.Truncate(monto);
        // This is exact because monto has at most two decimals: 12.5 gives pesos 12 and centavos
        // 50.
        int centavos = (int)((monto - pesos) * 100m);

        string codigo = string.IsNullOrWhiteSpace(moneda) ? "MXN" : moneda.Trim().ToUpperInvariant();

        (string unidad, string plural, string siglas) = codigo switch
        {
            "MXN" => ("PESO", "PESOS", "M.N."),
            "USD" => ("DÓLAR", "DÓLARES", "USD"),
            "EUR" => ("EURO", "EUROS", "EUR"),
            _ => ("", "", codigo),
        };

        string enteros = pesos == 0 ? "CERO" : Letras(pesos);
        string nombre = pesos == 1 ? unidad : plural;
        // Only whole millions take "DE": 2,000,000 MXN reads "DOS MILLONES DE PESOS 00/100 M.N.",
        // but 2,000,001 does not. The length check keeps a lone DE out when the currency has no
        // name.
        bool millones = pesos >= 1_000_000L && pesos % 1_000_000L == 0 && nombre.Length > 0;

        string[] partes =
        [
            enteros,

            // "DE" solo le cierra a los grupos que terminan en MILLONES: con
            // MIL va pegado ("DOS MIL PESOS", no "DOS MIL DE PESOS").
            (millones ? "DE " : "") + nombre,
            centavos.ToString("00", CultureInfo.InvariantCulture) + "/100",
            siglas,
        ];

        return string.Join(" ", partes.Where(p => p.Length > 0));
    }

    private static string Letras(long n)
    {
        long millones = n / 1_000_000;
        long resto = n % 1_000_000;
        var partes = new List<string>();

        if (millones > 0)
        {
            partes.Add(millones == 1 ? "UN MILLÓN" : EscribirMenorQueUnMillon(millones) + " MILLONES");
        }

        if (resto > 0)
        {
            partes.Add(EscribirMenorQueUnMillon(resto));
        }

        return string.Join(" ", partes);
    }

    private static string EscribirMenorQueUnMillon(long n)
    {
        long miles = (n / 1000) % 1000;
        long resto = n % 1000;
        var partes = new List<string>();

        if (miles > 0)
        {
            partes.Add(miles == 1 ? "MIL" : Grupo((int)miles) + " MIL");
        }

        if (resto > 0)
        {
            partes.Add(Grupo((int)resto));
        }

        return string.Join(" ", partes);
    }

    private static string Grupo(int n)
    {
        // 100 on its own is CIEN, while 101 goes through Centenas as "CIENTO UN".
        if (n == 100)
        {
            return "CIEN";
        }

        string centenas = Centenas[n / 100];
        string dosDigitos = DosDigitos(n % 100);

        return string.Join(" ", new[] { centenas, dosDigitos }.Where(p => p.Length > 0));
    }

    private static string DosDigitos(int d) =>
        d < 30 ? HastaVeintinueve[d] : Decenas[d / 10] + (d % 10 > 0 ? " Y " + HastaVeintinueve[d % 10] : "");
}
