/*
 * Immutable records that hold amortization validation results: each row groups its validated
 * receipts for one ejercicio and bimestre, and the overall result collects the rows with counts of
 * failed reads and invalid receipts.
 */
namespace DescargaXML.Core.Infonavit;
public sealed record ReciboValidado(int CfdiId, string Uuid, DateOnly Inicio, DateOnly Fin,
    decimal Timbrado, string Claves, decimal Esperado, IReadOnlyList<TramoCalculo> Tramos, bool Extraordinaria = false);
public sealed record RenglonAmortizacion(string RegistroPatronal, string Nss, string Nombre,
    int Ejercicio, int Bimestre, decimal Timbrado, decimal Esperado, decimal SeguroDanos,
    EstatusAmortizacion Estatus,
    IReadOnlyList<ReciboValidado> Recibos, IReadOnlyList<string> Folios)
{
    /// <summary>
    /// Positive when the stamped amount exceeds the expected one; for example, 1200 stamped against
    /// 1000 expected gives 200.
    /// </summary>
    public decimal Diferencia => Timbrado - Esperado;
    /// <summary>
    /// Relies on enum order: every status declared at or after SinAvisoPrevio counts as not
    /// calculable.
    /// </summary>
    public bool NoCalculable => Estatus >= EstatusAmortizacion.SinAvisoPrevio;
}
public sealed record ResultadoValidacion(IReadOnlyList<RenglonAmortizacion> Renglones,
    int LecturasFallidas, int RecibosInvalidos);
