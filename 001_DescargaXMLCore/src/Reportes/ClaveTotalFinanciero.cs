/*
 * Holds the text keys for the rows of the balance sheet and income statement summary as constants,
 * so every piece of code that names a row spells it the same way.
 */
namespace DescargaXML.Core.Reportes;

/// <summary>Las claves de cada renglón del resumen del balance y del estado de resultados</summary>
public static class ClaveTotalFinanciero
{
    /// <summary>
    /// Balance sheet rows run from here through PasivoMasCapital.
    /// </summary>
    public const string ActivoCortoPlazo = "activo_corto_plazo";
    public const string ActivoLargoPlazo = "activo_largo_plazo";
    public const string Activo = "activo";
    public const string PasivoCortoPlazo = "pasivo_corto_plazo";
    public const string PasivoLargoPlazo = "pasivo_largo_plazo";
    public const string Pasivo = "pasivo";
    public const string UtilidadEjercicio = "utilidad_ejercicio";
    /// <summary>
    /// The key text is "capital_contable", not the field name.
    /// </summary>
    public const string Capital = "capital_contable";
    public const string PasivoMasCapital = "pasivo_mas_capital";
    /// <summary>
    /// Income statement rows start here.
    /// </summary>
    public const string Ingresos = "ingresos";
    public const string Costos = "costos";
    public const string UtilidadBruta = "utilidad_bruta";
    public const string Gastos = "gastos";
    public const string UtilidadOperacion = "utilidad_operacion";
    public const string ResultadoFinanciamiento = "resultado_financiamiento";
    public const string SinClasificar = "sin_clasificar";
    public const string Utilidad = "utilidad";
}
