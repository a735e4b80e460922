using ClosedXML.Excel;

namespace DescargaXML.Core.Reportes.Ieps;

/// <summary>
/// Un CFDI revisado por IEPS, del lado (emisor o receptor) indicado, con sus importes en MXN,
/// el estado de la revisión y los conceptos revisados como evidencia.
/// </summary>
public sealed record RenglonRevisionIeps(
    int EmpresaId,
    int CfdiId,
    string? Uuid,
    DateTime Fecha,
    string? Serie,
    string? Folio,
    string? RfcContraparte,
    string? NombreContraparte,
    string Lado,
    string? Moneda,
    decimal? TipoCambio,
    decimal? SubtotalMxn,
    decimal? IepsMxn,
    decimal? IvaMxn,
    decimal? DiferenciaIvaMxn,
    string? TipoIeps,
    EstadoRevisionIeps Estado,
    IReadOnlyList<ConceptoRevisado> Conceptos)
{
    /// <summary>
    /// Blank parts are dropped so no stray dash appears: "A" and "123" give "A-123", only "123"
    /// gives "123", both blank give an empty string.
    /// </summary>
    public string SerieFolio => string.Join("-", new[] { Serie, Folio }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>Totales del reporte: cuántos revisados, cuántos correctos/con error/sin detalle y la suma de diferencias IVA.</summary>
public sealed record TotalesRevisionIeps(
    int Cuantos,
    int Correctos,
    int ConError,
    int SinDetalle,
    decimal SumaDiferenciaIvaMxn)
{
    public static TotalesRevisionIeps De(IEnumerable<RenglonRevisionIeps> renglones)
    {
        // Materialized once because the input is enumerated several times below.
        var lista = renglones.ToList();
        // Only rows EsError flags add to the VAT difference sum; a null difference counts as zero.
        var conError = lista.Where(r => NombresRevisionIeps.EsError(r.Estado)).ToList();
        return new TotalesRevisionIeps(
            Cuantos: lista.Count,
            Correctos: lista.Count(r => r.Estado == EstadoRevisionIeps.Correcto),
            ConError: conError.Count,
            SinDetalle: lista.Count(r => r.Estado == EstadoRevisionIeps.SinDetalle),
            SumaDiferenciaIvaMxn: conError.Sum(r => r.DiferenciaIvaMxn ?? 0m));
    }
    /// <summary>
    /// Same values De returns for an empty input.
    /// </summary>
    public static TotalesRevisionIeps Vacio { get; } = new(0, 0, 0, 0, 0m);
}

/// <summary>Una sección del reporte con sus renglones y totales.</summary>
public sealed record SeccionRevisionIeps(
    IReadOnlyList<RenglonRevisionIeps> Renglones,
    TotalesRevisionIeps Totales)
{
    public static SeccionRevisionIeps Vacia { get; } = new(Array.Empty<RenglonRevisionIeps>(), TotalesRevisionIeps.Vacio);
}
