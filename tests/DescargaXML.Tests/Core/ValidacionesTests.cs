/*
 * Tests for the payroll alerts. Each test builds a ContextoNomina for June 2025 from minimal
 * receipts and checks which receipt ids an alert flags and the figures it reports. Recibo fills
 * only the period, days paid, payroll type, regime, SBC and perceptions, and leaves the rest null.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Validaciones.Nomina;

namespace DescargaXML.Tests.Core;

public class ValidacionesTests
{
    private static ReciboNomina Recibo(int id, DateTime? inicio, DateTime? fin, decimal? diasPagados,
        IReadOnlyList<PercepcionNomina> percepciones, string tipoNomina = "O", string regimen = "02", decimal? sbc = null)
    {
        var empleado = new EmpleadoNomina("E" + id, null, null, null, null, null, null, null, null, sbc, null, regimen);
        var nomina = new NominaCfdi(tipoNomina, fin, inicio, fin, diasPagados, null, null, null, null, empleado,
            null, null, null, null, percepciones, [], []);
        return new ReciboNomina(id, "UUID-" + id, "RFC" + id, "Empleado " + id, new DateTime(2025, 6, 15), nomina);
    }

    /// <summary>
    /// Overtime perception 019, with one entry per (type, hours) pair, each for 1 day and an amount
    /// of 50.
    /// </summary>
    private static PercepcionNomina HorasExtra(params (string Tipo, decimal Horas)[] horas)
        => new("019", "HE", "Horas extra", 100m, 0m, horas.Select(h => new HorasExtraNomina(1, h.Tipo, h.Horas, 50m)).ToList());

    /// <summary>
    /// A sueldo perception 001, whose taxed amount is the whole importe.
    /// </summary>
    private static PercepcionNomina Sueldo(decimal importe) => new("001", "S", "Sueldo", importe, 0m);

    [Fact]
    public void HorasExtraTopaLasDoblesPorSemanasDelPeriodoYAlertaCualquierTriple()
    {
        var ctx = new ContextoNomina(2025, 6, false, [
            // 14 días naturales: 2 semanas, tope 18.
            Recibo(1, new(2025, 6, 1), new(2025, 6, 14), 14m, [HorasExtra(("01", 18m))]),
            Recibo(2, new(2025, 6, 1), new(2025, 6, 14), 14m, [HorasExtra(("01", 18.5m))]),
            // Sin periodo: 3 días pagados redondean a 0 semanas y se toma el mínimo de una.
            Recibo(3, null, null, 3m, [HorasExtra(("01", 9.5m))]),
            Recibo(4, new(2025, 6, 1), new(2025, 6, 7), 7m, [HorasExtra(("02", 1m))]),
            // Horas de una percepción que no es 019 no cuentan.
            Recibo(5, new(2025, 6, 1), new(2025, 6, 7), 7m, [new("001", "S", "Sueldo", 100m, 0m, [new(1, "02", 5m, 10m)])]),
        ]);

        var hallazgos = new AlertaHorasExtra().Evaluar(ctx).Hallazgos;

        // 1 stays within 18 and 2 exceeds it by half an hour. 3 exceeds the one-week limit of 9. 4
        // has type 02 hours, which are flagged at any amount, and 5 is ignored.
        Assert.Equal([2, 3, 4], hallazgos.Select(h => h.CfdiId));
        Assert.Equal(18m, hallazgos[0].Cifras["Tope"]);
        Assert.Equal(9m, hallazgos[1].Cifras["Tope"]);
    }

    [Fact]
    public void SalarioMinimoSoloRevisaOrdinariasDeAsalariadosConSueldoDiario()
    {
        var ctx = new ContextoNomina(2025, 6, false, [
            // 7 × 270 = 1,890 entre 7 días: 270 < 278.80.
            Recibo(1, null, null, 7m, [Sueldo(1890m)]),
            Recibo(2, null, null, 7m, [Sueldo(1890m)], tipoNomina: "E"),
            Recibo(3, null, null, 7m, [Sueldo(1890m)], regimen: "09"),
            Recibo(4, null, null, 7m, [Sueldo(2100m)]),
            Recibo(5, null, null, 7m, [Sueldo(2100m)], sbc: 250m),
            Recibo(6, null, null, null, [Sueldo(1890m)]),
        ]);

        var hallazgos = new AlertaSalarioMinimo().Evaluar(ctx).Hallazgos;

        // 2 is extraordinary, 3 has another regime, 4 pays 300 a day and 6 has no days paid. 5
        // pays 300 from sueldo, but its SBC of 250 is below the minimum, so the SBC is used when
        // present.
        Assert.Equal([1, 5], hallazgos.Select(h => h.CfdiId));
        Assert.Equal(270m, hallazgos[0].Cifras["SueldoDiario"]);
        Assert.Equal(278.80m, hallazgos[0].Cifras["SalarioMinimo"]);

        // The true flag applies a minimum above 300, so 2100 over 7 days is flagged there.
        var frontera = new ContextoNomina(2025, 6, true, [Recibo(1, null, null, 7m, [Sueldo(2100m)])]);
        Assert.Single(new AlertaSalarioMinimo().Evaluar(frontera).Hallazgos);
    }

    [Fact]
    public void PrimaDominicalExentaSeTopaPorDomingosDelPeriodo()
    {
        PercepcionNomina Prima(decimal exento) => new("020", "PD", "Prima dominical", 0m, exento);
        var ctx = new ContextoNomina(2025, 6, false, [
            // Del 1 al 14 de junio de 2025 hay dos domingos: tope 2 × 113.14.
            Recibo(1, new(2025, 6, 1), new(2025, 6, 14), 14m, [Prima(226.28m)]),
            Recibo(2, new(2025, 6, 1), new(2025, 6, 14), 14m, [Prima(226.30m)]),
            Recibo(3, new(2025, 6, 2), new(2025, 6, 7), 6m, [Prima(10m)]),
        ]);

        var hallazgos = new AlertaPrimaDominical().Evaluar(ctx).Hallazgos;

        // 2 exceeds 226.28 by 0.02. 3 runs from Monday 2 to Saturday 7 June with no Sunday, so its
        // tope is 0 and any exempt amount is flagged.
        Assert.Equal([2, 3], hallazgos.Select(h => h.CfdiId));
        Assert.Equal(0m, hallazgos[1].Cifras["Tope"]);
    }
}
