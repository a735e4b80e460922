namespace DescargaXML.Core.Reportes.Nomina;

/// <summary>Totales de percepciones/deducciones de un conjunto de recibos (empleado, grupo o general).</summary>
/// <param name="Recibos">Cantidad de recibos (un recibo por CFDI de nómina).</param>
/// <param name="Gravadas">Suma de percepciones gravadas del SAT.</param>
/// <param name="Exentas">Suma de percepciones exentas del SAT.</param>
/// <param name="OtrosPagos">Suma de otros pagos (subsidio al empleo, reembolsos, etc.) — no cuentan como percepción de nómina.</param>
/// <param name="IsrRetenido">Suma del ISR retenido.</param>
/// <param name="Imss">Suma de las aportaciones de seguridad social.</param>
/// <param name="OtrasDeducciones">Suma de las demás deducciones del SAT.</param>
/// <param name="Subsidio">Suma del Subsidio al empleo.</param>
public sealed record ResumenNomina(
    int Recibos,
    decimal Gravadas,
    decimal Exentas,
    decimal OtrosPagos,
    decimal IsrRetenido,
    decimal Imss,
    decimal OtrasDeducciones,
    decimal Subsidio)
{
    /// <summary>Total de percepciones gravadas + exentas del SAT.</summary>
    public decimal Percepciones => Gravadas + Exentas;

    /// <summary>Total de deducciones del SAT (ISR + IMSS + otras).</summary>
    public decimal Deducciones => IsrRetenido + Imss + OtrasDeducciones;

    /// <summary>Total neto pagado: percepciones + otros pagos - deducciones.</summary>
    public decimal Neto => Percepciones + OtrosPagos - Deducciones;

    /// <summary>Suma varios resúmenes en uno solo (total general o grupal).</summary>
    public static ResumenNomina Sumar(IEnumerable<ResumenNomina> resumenes)
    {
        // Materialize once so the eight Sum calls below don't each re-enumerate the source, which
        // would re-run a lazy query. An empty input yields a summary of all zeros, with Neto 0.
        var lista = resumenes.ToList();
        // Only the stored fields are summed. Percepciones, Deducciones and Neto are recomputed
        // from them, so Neto of the total equals the sum of the Netos. E.g. Gravadas 1000+500,
        // Exentas 200+0, OtrosPagos 50+0, ISR 100+40 and IMSS 30+10 give Neto 1700+50-180 = 1570.
        // Subsidio enters no derived total. Summing Recibos throws OverflowException past the int
        // range.
        return new ResumenNomina(
            lista.Sum(r => r.Recibos), lista.Sum(r => r.Gravadas), lista.Sum(r => r.Exentas),
            lista.Sum(r => r.OtrosPagos), lista.Sum(r => r.IsrRetenido), lista.Sum(r => r.Imss),
            lista.Sum(r => r.OtrasDeducciones), lista.Sum(r => r.Subsidio));
    }
}

/// <summary>Una fila de la hoja "Por empleado": identidad + totales del periodo.</summary>
/// <param name="Rfc">RFC del empleado (de los recibos).</param>
/// <param name="Nombre">Nombre del empleado.</param>
/// <param name="NumEmpleado">Número de empleado del receptor.</param>
/// <param name="Resumen">Totales del empleado en el periodo.</param>
/// <param name="Grupo">Grupo al que pertenece el empleado en el reporte.</param>
/// <param name="RegistroPatronal">Registro patronal IMSS.</param>
public sealed record FilaEmpleadoNomina(
    string Rfc, string Nombre, string NumEmpleado, ResumenNomina Resumen, string Grupo,
    string RegistroPatronal);

/// <summary>Una fila de la hoja "Por concepto": un renglón (percepción o deducción) agregado en el periodo.</summary>
/// <param name="Seccion">"Percepciones" u "Deducciones" — de qué lado del recibo es el renglón.</param>
/// <param name="Tipo">Tipo SAT del renglón (ej. "Percepción 015 (Vacaciones)").</param>
/// <param name="Concepto">Nombre del renglón (ej. "VACACIONES").</param>
/// <param name="Empleados">Empleados distintos que aparecen en este renglón.</param>
/// <param name="Recibos">Cantidad de recibos que contienen este renglón.</param>
/// <param name="Gravado">Suma del monto gravado del renglón en el periodo.</param>
/// <param name="Exento">Suma del monto exento del renglón en el periodo.</param>
/// <param name="Importe">Suma del importe total del renglón en el periodo.</param>
public sealed record FilaConceptoNomina(
    string Seccion, string Tipo, string Concepto, int Empleados, int Recibos,
    decimal Gravado, decimal Exento, decimal Importe);
