/*
 * Payroll alert rules: each IAlertaNomina walks the receipts in a ContextoNomina and returns a
 * ResultadoAlertaNomina holding one HallazgoNomina per case found. The yearly exempt rule groups
 * all of ctx.Recibos by RFC, ignoring case, but reports only receipts paid in ctx.Mes. The other
 * rules look only at ctx.DelMes, either per receipt or per employee for the month. Thresholds come
 * from ValoresNomina at the payment date; when one is missing, the rule returns
 * ResultadoAlertaNomina.SinValoresPara() at once, without the findings gathered so far. Most
 * comparisons allow a one-cent margin, and findings are built through ReglasNomina.Hallazgo with
 * named amounts.
 */
namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Exento acumulado en el año de un tipo de percepción contra un tope en UMA, con la UMA de la
/// fecha de pago del último recibo del empleado.
/// </summary>
public sealed class AlertaExentoAnual(string clave, string nombre, string descripcion,
    string tipoPercepcion, decimal topeVeces) : IAlertaNomina
{
    private readonly string _tipoPercepcion = tipoPercepcion;
    /// <summary>
    /// Cap in UMA multiples; it is multiplied by the UMA of the group's last receipt to get the cap
    /// in pesos.
    /// </summary>
    private readonly decimal _umas = topeVeces;

    public string Clave { get; } = clave;
    public string Nombre { get; } = nombre;
    public string Descripcion { get; } = descripcion;
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.EmpleadoAnio;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();
        // All receipts of the year are used so the running exempt total includes months before
        // ctx.Mes; RFC grouping ignores case.
        foreach (var grupo in ctx.Recibos.GroupBy(r => r.Rfc, StringComparer.OrdinalIgnoreCase))
        {
            var timbres = grupo.ToList();
            // The UMA comes from the last receipt in the group's order, so one value applies to
            // that employee's whole year.
            var uma = ValoresNomina.Uma(timbres[^1].FechaPago);
            if (uma is null)
                return ResultadoAlertaNomina.SinValoresPara();
            // For example, 30 UMA at 100.00 gives a cap of 3000.00.
            var tope = _umas * uma.Value;
            var anioCompleto = TieneAnioCompleto(timbres, ctx.Anio);

            var acumulado = 0m;
            foreach (var recibo in timbres)
            {
                var exentoDia = recibo.Nomina.Percepciones.Where(p => p.TipoPercepcion == _tipoPercepcion)
                    .Sum(p => p.ImporteExento);
                var gravadoDia = recibo.Nomina.Percepciones.Where(p => p.TipoPercepcion == _tipoPercepcion)
                    .Sum(p => p.ImporteGravado);
                // Keeping the total before this receipt makes the first check fire only on the
                // receipt that crosses the cap, not on every later one.
                var acumuladoPrevio = acumulado;
                acumulado += exentoDia;

                // Only receipts of the evaluated month produce findings; earlier ones only feed
                // the running total.
                if (recibo.FechaPago.Month == ctx.Mes)
                {
                    string? motivo = null;
                    // Example: with a cap of 3000, a previous total of 2900 and 200 exempt on this
                    // receipt, 2900 <= 3000.01 and 3100 > 3000.01, so the crossing is reported.
                    if (acumuladoPrevio <= tope + 0.01m && acumulado > tope + 0.01m)
                    {
                        motivo = $"Exento acumulado de {ReglasNomina.Pesos(acumulado)} con tope de {ReglasNomina.Pesos(tope)} ({ReglasNomina.Numero(_umas)} UMA)";
                    }
                    else if (anioCompleto && gravadoDia > 0.01m && acumulado < tope - 0.01m)
                    {
                        // A taxed amount while the year's exempt is still below the cap is
                        // reported only when the year counts as complete.
                        motivo = $"Gravado de {ReglasNomina.Pesos(gravadoDia)} con exento acumulado de {ReglasNomina.Pesos(acumulado)}, abajo del tope de {ReglasNomina.Pesos(tope)} ({ReglasNomina.Numero(_umas)} UMA)";
                    }
                    if (motivo is not null)
                    {
                        hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo, motivo, new Dictionary<string, decimal>
                        {
                            ["ExentoAcumulado"] = acumulado,
                            ["Tope"] = tope,
                            ["Gravado"] = gravadoDia,
                        }));
                    }
                }
            }
        }
        return new ResultadoAlertaNomina(hallazgos);
    }

    /// <summary>
    /// El año está completo cuando el primer recibo es de enero, o cuando el alta fue en el mismo año
    /// y el primer recibo es del mes del alta o del siguiente. Sin fecha de alta no se da por completo.
    /// </summary>
    private static bool TieneAnioCompleto(IReadOnlyList<ReciboNomina> recibos, int anio)
    {
        // Needs at least one receipt; GroupBy never yields an empty group, so the caller above
        // satisfies this.
        var primer = recibos[0];
        if (primer.FechaPago.Month == 1)
            return true;
        var alta = primer.Nomina.Empleado.FechaInicioRelLaboral;
        // For a December hire, the month + 1 comparison gives 13, which no payment month matches,
        // so only a December first receipt counts.
        if (alta is not null && alta.Value.Year == anio)
            return primer.FechaPago.Month == alta.Value.Month || primer.FechaPago.Month == alta.Value.Month + 1;
        return false;
    }
}

/// <summary>
/// El subsidio para el empleo no aplica cuando el gravado del mes pasa del límite de ingresos
/// vigente a la fecha de pago.
/// </summary>
public sealed class AlertaSubsidioMes : IAlertaNomina
{
    private const string TipoOtroPagoSubsidio = "002";
    private const string TipoDeduccionAjusteSubsidio = "107";
    public string Clave => "nomina-subsidio-limite";
    public string Nombre => "Subsidio con ingreso arriba del límite";
    public string Descripcion => "Subsidio para el empleo aplicado con el gravado del mes por encima del límite de ingresos vigente.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.EmpleadoMes;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();
        // Only receipts of the month whose Nomina passes EsAsalariado are grouped by RFC, ignoring
        // case, so one employee's several receipts are judged together.
        foreach (var grupo in ctx.DelMes.Where(r => ReglasNomina.EsAsalariado(r.Nomina)).GroupBy(r => r.Rfc, StringComparer.OrdinalIgnoreCase))
        {
            var timbres = grupo.ToList();
            // The first receipt with positive SubsidioCausado gates the group and supplies both
            // the date for the limit lookup and the receipt the finding points at.
            var reciboConSubsidio = timbres.FirstOrDefault(r =>
                r.Nomina.OtrosPagos.Any(o => o.TipoOtroPago == TipoOtroPagoSubsidio && o.SubsidioCausado > 0));
            if (reciboConSubsidio is null)
                continue;
            var subsidioCausado = timbres.Sum(r => r.Nomina.OtrosPagos
                .Where(o => o.TipoOtroPago == TipoOtroPagoSubsidio)
                .Sum(o => o.SubsidioCausado ?? 0));
            // Deduction types are trimmed before comparing, unlike TipoOtroPago above.
            var ajuste = timbres.Sum(r => r.Nomina.Deducciones
                .Where(d => d.TipoDeduccion.Trim() == TipoDeduccionAjusteSubsidio)
                .Sum(d => d.Importe));
            // Example: 400 causado and a 150 adjustment give a net of 250; an adjustment of 400 or
            // more leaves nothing, and the group is skipped.
            var subsidioNeto = subsidioCausado - ajuste;
            if (subsidioNeto <= 0.01m)
                continue;
            var limite = ValoresNomina.LimiteSubsidioEmpleo(reciboConSubsidio.FechaPago);
            if (limite is null)
                return ResultadoAlertaNomina.SinValoresPara();
            // Taxed perceptions of every receipt in the group count, not only the one with the
            // subsidy; a finding needs this sum strictly above the limit.
            var gravado = timbres.Sum(r => r.Nomina.Percepciones.Sum(p => p.ImporteGravado));
            if (gravado <= limite.Value)
                continue;
            hallazgos.Add(ReglasNomina.Hallazgo(Clave, reciboConSubsidio,
                $"Gravado del mes de {ReglasNomina.Pesos(gravado)} con subsidio neto de {ReglasNomina.Pesos(subsidioNeto)}, límite de {ReglasNomina.Pesos(limite.Value)}",
                new Dictionary<string, decimal>
                {
                    ["Gravado"] = gravado,
                    ["Limite"] = limite.Value,
                    ["SubsidioNeto"] = subsidioNeto,
                }));
        }
        return new ResultadoAlertaNomina(hallazgos);
    }
}

/// <summary>
/// Horas extra y días de descanso. Con sueldo hasta un salario mínimo, el tope exento son las horas
/// dobles dentro de nueve por semana más el descanso; con sueldo mayor, el 50% del importe sin horas
/// triples, hasta 5 UMA por semana.
/// </summary>
public sealed class AlertaExentoHorasExtra : IAlertaNomina
{
    public string Clave => "nomina-exento-horas-extra";
    public string Nombre => "Exento de horas extra y descanso arriba del tope";
    public string Descripcion => "Parte exenta de horas extra y días de descanso por encima de su tope, o gravada cuando le toca exento.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();
        foreach (var recibo in ctx.DelMes)
        {
            // Only overtime and rest-day perceptions take part; receipts without them are skipped
            // before any value lookup.
            var percepciones = recibo.Nomina.Percepciones
                .Where(p => ReglasNomina.EsHorasExtra(p) || ReglasNomina.EsDescanso(p))
                .ToList();
            if (percepciones.Count == 0)
                continue;
            var salarioMinimo = ValoresNomina.SalarioMinimo(recibo.FechaPago, ctx.ZonaFronteraNorte);
            if (salarioMinimo is null)
                return ResultadoAlertaNomina.SinValoresPara();

            var exento = percepciones.Sum(p => p.ImporteExento);
            // Importe of hours with TipoHoras "02" inside overtime perceptions; it is taken out of
            // both the rest base and the taxed amount below.
            var importeExtra = percepciones.Where(ReglasNomina.EsHorasExtra)
                .SelectMany(p => p.HorasExtra ?? [])
                .Where(h => h.TipoHoras == "02")
                .Sum(h => h.Importe);
            // This is the total of all selected perceptions minus that amount, so it also includes
            // overtime hours of other types, not only rest days.
            var importeDescanso = percepciones.Sum(p => p.Importe) - importeExtra;
            // Clamped at zero so a type "02" importe larger than the taxed sum cannot make gravado
            // negative.
            var gravado = Math.Max(0, percepciones.Sum(p => p.ImporteGravado) - importeExtra);

            var semanas = ReglasNomina.Semanas(recibo.Nomina);
            var sueldo = ReglasNomina.SueldoDiario(recibo.Nomina);
            // True when a positive daily wage is at or below the minimum wage; a null or zero wage
            // takes the UMA branch.
            bool sueldoArribaDelMinimo = sueldo is > 0 && sueldo <= salarioMinimo.Value;

            decimal tope;
            decimal topeDescanso;
            if (sueldoArribaDelMinimo)
            {
                // tope allows nine hours a week for the period's weeks, and topeDescanso allows
                // one week; both add the full rest-day importe.
                tope = ImporteDoblesDentroDelTope(percepciones, semanas)
                    + percepciones.Where(ReglasNomina.EsDescanso).Sum(p => p.Importe);
                topeDescanso = ImporteDoblesDentroDelTope(percepciones, 1) + percepciones.Where(ReglasNomina.EsDescanso).Sum(p => p.Importe);
            }
            else
            {
                var uma = ValoresNomina.Uma(recibo.FechaPago);
                if (uma is null)
                    return ResultadoAlertaNomina.SinValoresPara();
                // Example: with importeDescanso 4000, a UMA of 100 and 2 weeks, tope is min(2000,
                // 1000) = 1000 and topeDescanso is min(2000, 500) = 500.
                tope = Math.Min(0.5m * importeDescanso, 5 * uma.Value * semanas);
                topeDescanso = Math.Min(0.5m * importeDescanso, 5 * uma.Value);
            }
            // The least exempt a receipt with a taxed amount should carry; the second check below
            // flags any exempt below it.
            var esperado = Math.Min(topeDescanso, importeDescanso);

            string? motivo = null;
            if (exento > tope + 0.01m)
                motivo = $"Exento de {ReglasNomina.Pesos(exento)} con tope de {ReglasNomina.Pesos(tope)}";
            else if (gravado > 0.01m && exento < esperado - 0.01m)
                motivo = $"Gravado de {ReglasNomina.Pesos(gravado)} con exento de {ReglasNomina.Pesos(exento)}; el tope de una semana es {ReglasNomina.Pesos(topeDescanso)}";
            if (motivo is not null)
            {
                hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo,
                    $"{motivo}{(sueldoArribaDelMinimo ? " (sueldo hasta un salario mínimo)" : string.Empty)}",
                    new Dictionary<string, decimal>
                    {
                        ["Exento"] = exento,
                        ["Tope"] = tope,
                        ["Gravado"] = gravado,
                    }));
            }
        }
        return new ResultadoAlertaNomina(hallazgos);
    }

    /// <summary>
    /// Prorates the importe of type "01" hours to at most nine hours per week. With no hour detail,
    /// the whole overtime importe counts; with detail but no type "01" hours, the result is zero.
    /// </summary>
    private static decimal ImporteDoblesDentroDelTope(IEnumerable<Cfdi.PercepcionNomina> pool, int semanas)
    {
        var horas = pool.Where(ReglasNomina.EsHorasExtra).SelectMany(p => p.HorasExtra ?? []).ToList();
        if (horas.Count == 0)
            return pool.Where(ReglasNomina.EsHorasExtra).Sum(p => p.Importe);
        var dobles = horas.Where(h => h.TipoHoras == "01").ToList();
        var totalDobles = dobles.Sum(h => h.Horas);
        if (totalDobles <= 0)
            return 0;
        // Example: 12 hours for 600 in one week give 600 / 12 * min(12, 9) = 450.
        return dobles.Sum(h => h.Importe) / totalDobles * Math.Min(totalDobles, 9 * semanas);
    }
}

/// <summary>
/// La prima dominical exenta tiene tope de 1 UMA por cada domingo del periodo de pago.
/// </summary>
public sealed class AlertaPrimaDominical : IAlertaNomina
{
    public string Clave => "nomina-prima-dominical";
    public string Nombre => "Prima dominical exenta arriba del tope";
    public string Descripcion => "Prima dominical exenta por encima de 1 UMA por cada domingo del periodo de pago.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();
        foreach (var recibo in ctx.DelMes)
        {
            // Only perceptions of type "020" count; a receipt with no exempt amount is skipped
            // before any UMA lookup.
            var exento = recibo.Nomina.Percepciones.Where(p => p.TipoPercepcion == "020").Sum(p => p.ImporteExento);
            if (exento <= 0)
                continue;
            var uma = ValoresNomina.Uma(recibo.FechaPago);
            if (uma is null)
                return ResultadoAlertaNomina.SinValoresPara();
            var domingos = ReglasNomina.Domingos(recibo.Nomina);
            // Example: a UMA of 100 and 2 Sundays give a cap of 200; 200.01 exempt passes and
            // 200.02 is flagged. Zero Sundays gives a cap of zero.
            var tope = uma.Value * domingos;
            if (exento <= tope + 0.01m)
                continue;
            hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo,
                $"Prima dominical exenta de {ReglasNomina.Pesos(exento)} con tope de {ReglasNomina.Pesos(tope)} ({domingos} domingos)",
                new Dictionary<string, decimal>
                {
                    ["Exento"] = exento,
                    ["Tope"] = tope,
                }));
        }
        return new ResultadoAlertaNomina(hallazgos);
    }
}

/// <summary>
/// Renglones de ajuste al neto, en deducciones y otros pagos, que suman más de $1.00 en el recibo.
/// </summary>
public sealed class AlertaAjusteNeto : IAlertaNomina
{
    public string Clave => "nomina-ajuste-neto";
    public string Nombre => "Ajuste al neto mayor a $1.00";
    public string Descripcion => "Renglones de ajuste al neto que suman más de $1.00 en el recibo.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();
        foreach (var recibo in ctx.DelMes)
        {
            // Deduction and other-payment lines are chosen by concept through EsAjusteAlNeto and
            // added together, so they never offset each other. For example, 0.60 plus 0.50 gives
            // 1.10, which is flagged, while exactly 1.00 is not, since no margin applies.
            var ajuste = recibo.Nomina.Deducciones.Where(d => ReglasNomina.EsAjusteAlNeto(d.Concepto)).Sum(d => d.Importe)
                + recibo.Nomina.OtrosPagos.Where(o => ReglasNomina.EsAjusteAlNeto(o.Concepto)).Sum(o => o.Importe);
            if (ajuste > 1.00m)
                hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo, $"Ajuste al neto de {ReglasNomina.Pesos(ajuste)}", new Dictionary<string, decimal> { ["Ajuste"] = ajuste }));
        }
        return new ResultadoAlertaNomina(hallazgos);
    }
}
