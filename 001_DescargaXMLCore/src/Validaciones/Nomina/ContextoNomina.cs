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

/// <summary>
/// Lo que ve una alerta al evaluar un mes: los recibos del año hasta ese mes, en orden de fecha de
/// pago, y la zona de salario mínimo de la empresa.
/// </summary>
public sealed class ContextoNomina(int anio, int mes, bool zonaFronteraNorte, IReadOnlyList<ReciboNomina> recibos)
{
    public int Anio { get; } = anio;
    public int Mes { get; } = mes;
    public bool ZonaFronteraNorte { get; } = zonaFronteraNorte;

    /// <summary>Los recibos del año hasta el mes, del primero al último pagado.</summary>
    public IReadOnlyList<ReciboNomina> Recibos { get; } =
        recibos.OrderBy(r => r.FechaPago).ThenBy(r => r.CfdiId).ToList();

    /// <summary>Los recibos pagados en el mes que se evalúa.</summary>
    public IReadOnlyList<ReciboNomina> DelMes =>
        Recibos.Where(r => r.FechaPago.Year == Anio && r.FechaPago.Month == Mes).ToList();
}
