namespace DescargaXML.Core.Pdf;

/// <summary>Celda de tabla PDF. Numero = valor decimal; Fecha = valor de fecha; Texto = como está.</summary>
public sealed record Celda(string Texto, decimal? Numero = null, DateTime? Fecha = null, string? Formato = null)
{
    /// <summary>
    /// Lets a plain string stand wherever a cell is expected, with no number, date or format.
    /// </summary>
    public static implicit operator Celda(string texto) => new(texto);
}

/// <summary>
/// Tabla genérica para listados PDF, con filas de <see cref="Celda"/> y alineación a la derecha por columna.
/// </summary>
public sealed record TablaPdf(
    string Titulo,
    string Subtitulo,
    IReadOnlyList<string> Encabezados,
    IReadOnlyList<bool> AlineaDerecha,
    IReadOnlyList<IReadOnlyList<Celda>> Filas,
    IReadOnlyList<double>? AnchosRelativos = null,
    double TamanoFuente = 8,
    bool SinSimboloMoneda = false,
    double? AnchoPrimeraColumnaExcel = null,
    IReadOnlyList<string>? Notas = null,
    bool RellenarAnchoUtil = true,
    bool Totalizable = false);
