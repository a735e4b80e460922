/*
 * Immutable records hold financial report results. The balance sheet and income statement each
 * carry sections plus keyed totals, ratios carry a current and a comparative value, warnings carry
 * a code and a text, and selectable bases list their fiscal years.
 */
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Reportes;

/*
Total con su etiqueta.
*/
public sealed record TotalFinanciero(

    string Clave,
    string Titulo,
    Cifra Importe);

public sealed record BalanceGeneral(

    IReadOnlyList<SeccionFinanciera> Secciones,
    IReadOnlyList<TotalFinanciero> Totales)
{
    /// <summary>
    /// Looks up the total by exact, case-sensitive key. It returns the first match when keys repeat
    /// and throws InvalidOperationException when none matches.
    /// </summary>
    public Cifra Total(string clave) =>
        Totales.First(t => t.Clave == clave).Importe;
}

public sealed record EstadoDeResultados(

    IReadOnlyList<SeccionFinanciera> Secciones,
    IReadOnlyList<TotalFinanciero> Totales)
{
    /// <summary>
    /// Follows the same lookup rules as the balance sheet's Total.
    /// </summary>
    public Cifra Total(string clave) =>
        Totales.First(t => t.Clave == clave).Importe;
}

public sealed record ValorRazon(

    decimal? Valor,
    string Motivo);

public sealed record RazonFinanciera(

    string Clave,
    string Nombre,
    string Unidad,
    string Formula,
    ValorRazon Actual,
    ValorRazon Comparativo);

public sealed record AvisoEstados(

    string Codigo,
    string Texto)
{
    /// <summary>
    /// Each code's value is its own name via nameof, so BasesNoVigentes holds the text
    /// BasesNoVigentes.
    /// </summary>
    public const string BasesNoVigentes = nameof(BasesNoVigentes);
    public const string BaseElegidaPorAdd = nameof(BaseElegidaPorAdd);
    public const string EjercicioSinSaldos = nameof(EjercicioSinSaldos);
    public const string SaldosDeMayorDesactualizados = nameof(SaldosDeMayorDesactualizados);
    public const string UtilidadNoCoincide = nameof(UtilidadNoCoincide);
    public const string BalanceDescuadrado = nameof(BalanceDescuadrado);
    public const string CuentasSinClasificar = nameof(CuentasSinClasificar);
    public const string ClasificacionDistintaEntreBases = nameof(ClasificacionDistintaEntreBases);
}

public sealed record BaseParaElegir(

    string Alias,
    string Nombre,
    bool EsDelAdd,
    IReadOnlyList<int> Ejercicios);
