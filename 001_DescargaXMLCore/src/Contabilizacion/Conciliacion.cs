namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un pago candidato de la conciliación bancaria: el CFDI que puede sostener un movimiento del banco.
/// </summary>
public sealed record CandidatoPago(
    string Uuid, TipoPagoCfdi Tipo, SentidoMovimientoBanco Sentido, DateOnly Fecha,
    decimal? ImporteEnMonedaCuenta, string? RfcContraparte, string? NombreContraparte);

/// <summary>
/// La decisión del operador sobre un movimiento: sin soporte, o los CFDI elegidos.
/// </summary>
public sealed record DecisionConciliacion(bool EsSinSoporte, IReadOnlyList<string> Uuids)
{
    /// <summary>
    /// Without support is marked by the flag, not by an empty list: Elegir() with no UUIDs also has
    /// an empty list but EsSinSoporte false.
    /// </summary>
    public static DecisionConciliacion SinSoporte() => new(true, []);
    public static DecisionConciliacion Elegir(params string[] uuids) => new(false, uuids);
}

/// <summary>
/// Una póliza de ADD asociada a un movimiento conciliado. <see cref="Referencia"/> la identifica en búsqueda.
/// </summary>
public sealed record PolizaConciliada(int IdPoliza, string TipoPoliza, int Folio, string GuidPoliza, string Referencia);
