/*
 * Turns reconciliation enums and records into Spanish display text for reports. Each method is a
 * stateless mapping. When a value has no mapping, some methods fall back to the enum member name
 * and others to an empty string.
 */
namespace DescargaXML.Core.Reportes;

public static class EtiquetasCruceContable
{
    /// <summary>
    /// Any value without a case shows its enum member name.
    /// </summary>
    public static string Estado(EstadoCruceCfdi estado) => estado switch
    {
        EstadoCruceCfdi.Liquidado => "Liquidado",
        EstadoCruceCfdi.LiquidadoParcial => "Liquidado parcial",
        EstadoCruceCfdi.SoloProvisionado => "Solo provisionado",
        EstadoCruceCfdi.SinPoliza => "Sin póliza",
        _ => estado.ToString()
    };

    /// <summary>
    /// Values without a case produce an empty string, so the column stays blank.
    /// </summary>
    public static string Via(ViaCruce via) => via switch
    {
        ViaCruce.Directo => "Directo",
        ViaCruce.PorComplemento => "Por complemento",
        ViaCruce.PorFactura => "Por factura",
        _ => ""
    };

    /// <summary>
    /// Every value other than Clientes reads "Proveedores".
    /// </summary>
    public static string Lado(LadoCruce lado) => lado == LadoCruce.Clientes ? "Clientes" : "Proveedores";

    public static string Origen(OrigenUuidMovimiento origen) => origen switch
    {
        OrigenUuidMovimiento.PorGuidDetalle => "Del movimiento",
        OrigenUuidMovimiento.PorPoliza => "De la póliza",
        _ => ""
    };

    public static string EstadoUuid(EstadoUuidDesconocido estado) => estado switch
    {
        EstadoUuidDesconocido.Cancelado => "Cancelado",
        EstadoUuidDesconocido.SinXml => "Sin XML",
        EstadoUuidDesconocido.SoloEnAdd => "Solo en el ADD",
        _ => estado.ToString()
    };

    /// <summary>
    /// Having any accounts takes precedence over EsMovimiento. For example, a record with
    /// EsMovimiento true and two accounts shows "Movimiento del auxiliar".
    /// </summary>
    public static string NivelUuid(UuidDesconocidoCruce u) =>
        u.Cuentas.Count > 0 ? "Movimiento del auxiliar"
        : u.EsMovimiento ? "Movimiento (fuera del auxiliar)"
        : "Póliza";

    /// <summary>
    /// Amounts use invariant-culture N2, so 1234.5 becomes "1,234.50" whatever the machine's
    /// locale. Entries are joined by "; ", and an empty sequence yields "".
    /// </summary>
    public static string Cuentas(IEnumerable<CuentaUuidCruce> cuentas) =>
        string.Join("; ", cuentas.Select(c =>
            $"{c.Codigo} {c.Nombre} ({(c.EsCargo ? "Cargo" : "Abono")} {c.Importe.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)})"));

    /// <summary>
    /// SaldosSinCuadrar is checked first, so it wins when both flags are set.
    /// </summary>
    public static string Cuadre(CuentaAuxiliarCruce cuenta) =>
        cuenta.SaldosSinCuadrar ? "Sin cuadrar" : cuenta.SaldosCalculados ? "Calculado" : "";

    /// <summary>
    /// The text form is preferred when it is non-empty. For example, (3, null) shows "3".
    /// </summary>
    public static string Periodo(int periodo, string? periodoTexto) =>
        !string.IsNullOrEmpty(periodoTexto) ? periodoTexto! : periodo.ToString();

    public static string Poliza(string tipo, int folio) => $"{tipo}-{folio}";

    public static string Polizas(IEnumerable<PolizaCruce> polizas) =>
        string.Join("; ", polizas.Select(p => $"{p.Base} {Poliza(p.TipoPoliza, p.Folio)} ({p.PeriodoTexto})"));
}
