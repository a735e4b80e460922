namespace DescargaXML.Core.Contabilizacion;

/// <summary>Sentido de un movimiento del banco.
/// Propio del motor de la matriz, para que el reporte no dependa del conector de contabilidad</summary>
public enum SentidoMovimientoBanco
{
    /// <summary>
    /// Cargo is zero, so an unset movement direction reads as Cargo.
    /// </summary>
    Cargo = 0,

    Abono = 1
}
