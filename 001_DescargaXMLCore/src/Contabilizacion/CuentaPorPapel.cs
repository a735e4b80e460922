namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una cuenta que <b>resolvió</b> contra un <i>papel</i> del diccionario.
/// </summary>
/// <param name="Papel">El papel contable de la lista — qué significa la línea en el XML.</param>
/// <param name="Codigo">El código <b>completo y terminal</b></param>
/// <param name="Nombre">El nombre de la cuenta.</param>
/// <param name="Segmento">El segmento — solo visual.</param>
/// <param name="SegmentosVistos">
/// Los segmentos distintos que este papel aportó como evidencia en el precedente vencedor, en el orden en
/// que aparecieron.
/// </param>
/// <param name="Origen">De dónde salió la línea.</param>
public sealed record CuentaPorPapel(
    PapelContable Papel,
    string Codigo,
    string Nombre,
    string Segmento,
    IReadOnlyList<string> SegmentosVistos,
    string Origen = "historial");
