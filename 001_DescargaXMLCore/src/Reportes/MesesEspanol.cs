namespace DescargaXML.Core.Reportes;

/// <summary>
/// Meses en español, independientes de la cultura del sistema operativo:
/// DateTime.ToString("MMM") da los del idioma del servidor ("ene", "dic",
/// "Dec"...) y en un servidor con cultura en-US no son lo que el cliente
/// espera.
/// </summary>
public static class MesesEspanol
{
    /// <summary>
    /// Index 0 is January, and the methods below shift the 1-based month.
    /// </summary>
    public static readonly string[] Abreviados =
    [
        "Ene", "Feb", "Mar", "Abr", "May", "Jun",
        "Jul", "Ago", "Sep", "Oct", "Nov", "Dic",
    ];

    public static readonly string[] Completos =
    [
        "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre",
    ];

    /// <summary>
    /// An out-of-range month comes back as its number instead of throwing, so 13 gives "13".
    /// </summary>
    public static string Abreviado(int mes) =>
        mes is < 1 or > 12 ? mes.ToString() : Abreviados[mes - 1];

    public static string Completo(int mes) =>
        mes is < 1 or > 12 ? mes.ToString() : Completos[mes - 1];
}
