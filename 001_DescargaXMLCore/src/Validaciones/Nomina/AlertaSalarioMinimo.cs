/*
 * Flags ordinary receipts of salaried employees, paid in the evaluated month, whose daily wage or
 * positive contribution base is more than one cent below the minimum wage. That minimum comes from
 * ValoresNomina.SalarioMinimo for the payment date and the company's zone. If no minimum exists
 * for a receipt's date, the whole evaluation stops with ResultadoAlertaNomina.SinValoresPara, and
 * findings gathered for earlier receipts are dropped.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Alerta 8: Sueldo diario menor al salario mínimo vigente a la fecha del
/// pago, o salario base de cotización menor al salario mínimo. El mínimo
/// depende de la zona de la empresa. Solo revisa recibos ordinarios de
/// asalariados.
/// </summary>
public sealed class AlertaSalarioMinimo : IAlertaNomina
{
    public string Clave => "nomina-salario-minimo";
    public string Nombre => "Sueldo diario abajo del salario mínimo";
    public string Descripcion => "Sueldo diario o salario base de cotización " +
        "menor al salario mínimo de la fecha de pago (zona de la empresa).";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();

        foreach (var recibo in ctx.DelMes.Where(
            r => ReglasNomina.EsOrdinaria(r.Nomina) && ReglasNomina.EsAsalariado(r.Nomina)))
        {
            var sueldo = ReglasNomina.SueldoDiario(recibo.Nomina);
            // A receipt without a derivable daily wage is skipped, so its contribution base is not
            // checked either.
            if (sueldo == null) continue;

            var minimo = ValoresNomina.SalarioMinimo(
                recibo.FechaPago, ctx.ZonaFronteraNorte);
            if (minimo == null)
                return ResultadoAlertaNomina.SinValoresPara();

            var m = minimo.Value;
            // The one-cent tolerance absorbs rounding: with a minimum of 200, a wage of 199.99
            // passes and 199.98 alerts.
            var bajoSueldo = sueldo.Value < m - 0.01m;
            // A missing, zero or negative contribution base is never compared.
            var bajoSalario = recibo.Nomina.Empleado.SalarioBaseCotApor is { } sbc
                && sbc > 0 && sbc < m - 0.01m;
            if (!(bajoSueldo || bajoSalario)) continue;

            var partes = new List<string>();
            if (bajoSueldo) partes.Add($"Sueldo diario {ReglasNomina.Pesos(sueldo.Value)}");
            if (bajoSalario) partes.Add(
                $"salario base de cotización {ReglasNomina.Pesos(recibo.Nomina.Empleado.SalarioBaseCotApor!.Value)}");

            hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo,
                $"{string.Join(", ", partes)}, mínimo {ReglasNomina.Pesos(m)}",
                new Dictionary<string, decimal>
                {
                    ["SueldoDiario"] = sueldo.Value,
                    ["SalarioMinimo"] = m
                }));
        }

        return new(hallazgos);
    }
}
