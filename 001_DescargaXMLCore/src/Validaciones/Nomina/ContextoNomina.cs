using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Recibo de nómina ya parseado: el CFDI con su Complemento Nomina, más los
/// datos del CFDI que sirven para reportar y para acotar al mes.
/// </summary>
public sealed record ReciboNomina(
    int CfdiId,
    string Uuid,
    string Rfc,
    string Nombre,
    DateTime FechaPago,
    NominaCfdi Nomina)
{
    /// <summary>
    /// Neto a recibir del recibo: percepciones más otros pagos menos
    /// deducciones.
    /// </summary>
    public decimal Neto => Nomina.Percepciones.Sum(p => p.Importe)
        + Nomina.OtrosPagos.Sum(o => o.Importe)
        - Nomina.Deducciones.Sum(d => d.Importe);

    /// <summary>Número de empleado del recibo.</summary>
    public string NumEmpleado => Nomina.Empleado.NumEmpleado;
}

/// <summary>
/// Un hallazgo de alerta: un recibo específico donde se detectó el problema.
/// Una alerta puede generar varios hallazgos; un CFDI puede tener varios
/// hallazgos de distintas alertas.
/// </summary>
public sealed record HallazgoNomina(
    string Clave,
    int CfdiId,
    string Uuid,
    DateTime FechaPago,
    string Rfc,
    string Nombre,
    string NumEmpleado,
    decimal Neto,
    string Detalle,
    IReadOnlyDictionary<string, decimal> Cifras);
