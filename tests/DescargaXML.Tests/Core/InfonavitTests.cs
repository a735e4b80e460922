/*
 * Tests Infonavit amortization and the readers around it. CalculadoraAmortizacion.Calcular takes
 * the avisos, one receipt period with its paid days and optional SBC, and the UMI values in force.
 * It splits the period into tramos at each change and returns each tramo's days and amount, the
 * expected total, or a NoCalculable reason. The last two tests use a disk store:
 * LectorRecibosNomina reads payroll CFDIs and counts the ones that fail, and
 * ServicioAvisosInfonavit imports an avisos report PDF.
 */
using System.Text;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Tests.Core;

public class InfonavitTests
{
    /// <summary>
    /// An empty value set, used where no UMI is needed or to provoke SinValorUmi.
    /// </summary>
    private static readonly ValoresVigentes SinValores = new([]);

    /// <summary>
    /// A single UMI value of 113.14 in force for 2025, used by the times-UMI test.
    /// </summary>
    private static readonly ValoresVigentes Umi2025 = new([
        new ValorInfonavit { Concepto = ConceptoValorInfonavit.Umi, Desde = new(2025, 1, 1), Valor = 113.14m }]);

    /// <summary>
    /// Builds an AvisoCalculo; tipo is the discount type ("01" percentage, "02" fixed amount, "03"
    /// times UMI) and valor is that percentage, amount or multiple.
    /// </summary>
    private static AvisoCalculo Aviso(string folio, ClasificacionAviso clase, DateOnly fecha, string? tipo, decimal? valor,
        DateOnly? otorgamiento = null) => new(folio, clase, fecha, tipo, valor, otorgamiento);

    [Fact]
    public void PorcentajeCobraSbcPorPorcentajePorDiasYNadaAntesDelPrimerAviso()
    {
        var aviso = Aviso("R1", ClasificacionAviso.Retencion, new(2025, 1, 9), "01", 20m, new(2020, 1, 1));
        // The receipt covers days 6 to 12 with 7 paid days and SBC 500, and the aviso starts on
        // day 9.
        var recibo = new ReciboCalculo(new(2025, 1, 6), new(2025, 1, 12), 7m, 500m);

        var r = CalculadoraAmortizacion.Calcular([aviso], recibo, SinValores);

        Assert.Null(r.NoCalculable);
        Assert.Equal(2, r.Tramos.Count);
        // Days 6 to 8 fall before the first aviso, so the first tramo has 3 days and no charge.
        Assert.Equal(0m, r.Tramos[0].Importe);
        Assert.Equal(3m, r.Tramos[0].Dias);
        // 500 × 20 % × 4 días.
        Assert.Equal(400m, r.Tramos[1].Importe);
        Assert.Equal(400m, r.Esperado);
    }

    [Fact]
    public void CuotaFijaSeParteEnElCambioDeBimestreYLaModificacionRigeDesdeElSiguiente()
    {
        // La modificación del 15 de enero rige desde el 1 de marzo; el recibo cruza ese día.
        var avisos = new[]
        {
            Aviso("M1", ClasificacionAviso.Modificacion, new(2025, 1, 15), "02", 2000m),
            Aviso("R1", ClasificacionAviso.Retencion, new(2025, 1, 1), "02", 1000m),
        };
        // The receipt spans 14 calendar days with 7 paid; splitting at the first of the month
        // leaves 5 and 9 calendar days.
        var recibo = new ReciboCalculo(new(2025, 2, 24), new(2025, 3, 9), 7m, null);

        var r = CalculadoraAmortizacion.Calcular(avisos, recibo, SinValores);

        // Tramos come out in date order even though the avisos are given newest first.
        Assert.Equal(["R1", "M1"], r.Tramos.Select(t => t.Folio));
        // Fin is exclusive: each tramo ends on the day after its last day.
        Assert.Equal([new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 10)], r.Tramos.Select(t => t.Fin));
        // Días prorrateados por 7 pagados de 14: 2.5 y 4.5; bimestres de 59 y 61 días.
        Assert.Equal([2.5m, 4.5m], r.Tramos.Select(t => t.Dias));
        // 84.75 = 1000 × 2 / 59 × 2.5 and 295.08 = 2000 × 2 / 61 × 4.5, rounded to cents.
        Assert.Equal([84.75m, 295.08m], r.Tramos.Select(t => t.Importe));
        Assert.Equal(379.83m, r.Esperado);
    }

    [Fact]
    public void VecesUmiUsaDiasNaturalesDesdeNoviembreDe2025()
    {
        var aviso = Aviso("R1", ClasificacionAviso.Retencion, new(2025, 1, 1), "03", 10m);
        // 5 of the receipt's 14 days fall in the first month and 9 in the second, with 12 days
        // paid.
        var recibo = new ReciboCalculo(new(2025, 10, 27), new(2025, 11, 9), 12m, null);

        var r = CalculadoraAmortizacion.Calcular([aviso], recibo, Umi2025);

        // Octubre: 12 × 5 / 14 días prorrateados; noviembre: 9 días naturales.
        Assert.Equal(9m, r.Tramos[1].Dias);
        // Both tramos use 10 × 113.14 × 2 / 61 ≈ 37.095 per day: 12 × 5 / 14 ≈ 4.2857 days gives
        // 158.98, and 9 days gives 333.86.
        Assert.Equal([158.98m, 333.86m], r.Tramos.Select(t => t.Importe));
        Assert.Equal(492.84m, r.Esperado);

        // The same case without any UMI value cannot be calculated.
        Assert.Equal(MotivoNoCalculable.SinValorUmi, CalculadoraAmortizacion.Calcular([aviso], recibo, SinValores).NoCalculable);
    }

    [Fact]
    public void LosCasosNoCalculablesYLaSuspensionTotal()
    {
        var recibo = new ReciboCalculo(new(2025, 3, 3), new(2025, 3, 9), 7m, null);
        DateOnly enero = new(2025, 1, 1);

        // A modification with no earlier retention aviso is not calculable.
        Assert.Equal(MotivoNoCalculable.SinAvisoPrevio, CalculadoraAmortizacion.Calcular(
            [Aviso("M1", ClasificacionAviso.Modificacion, new(2025, 3, 5), "02", 1000m)], recibo, SinValores).NoCalculable);
        // A percentage discount without an otorgamiento date is refused even when an SBC is given.
        Assert.Equal(MotivoNoCalculable.RequiereOtorgamiento, CalculadoraAmortizacion.Calcular(
            [Aviso("R1", ClasificacionAviso.Retencion, enero, "01", 20m)], recibo with { Sbc = 500m }, SinValores).NoCalculable);
        // With the otorgamiento date but no SBC on the receipt, the reason becomes SinSbc.
        Assert.Equal(MotivoNoCalculable.SinSbc, CalculadoraAmortizacion.Calcular(
            [Aviso("R1", ClasificacionAviso.Retencion, enero, "01", 20m, enero)], recibo, SinValores).NoCalculable);
        // A fixed-amount aviso without a value is incomplete.
        Assert.Equal(MotivoNoCalculable.AvisoIncompleto, CalculadoraAmortizacion.Calcular(
            [Aviso("R1", ClasificacionAviso.Retencion, enero, "02", null)], recibo, SinValores).NoCalculable);

        // A suspension dated before the receipt covers the whole period, so the expected amount is
        // zero.
        var suspendido = CalculadoraAmortizacion.Calcular(
            [Aviso("R1", ClasificacionAviso.Retencion, enero, "02", 1000m), Aviso("S1", ClasificacionAviso.Suspension, new(2025, 2, 1), null, null)],
            recibo, SinValores);
        Assert.True(suspendido.TodoSuspendido);
        Assert.Equal(0m, suspendido.Esperado);
    }

    [Fact]
    public async Task LosRecibosSeLeenDelAlmacenYLosQueNoAbrenSeCuentan()
    {
        var raiz = Directory.CreateTempSubdirectory("recibos-").FullName;
        try
        {
            var almacen = new DescargaXML.Core.Servicios.AlmacenArchivosDisco(raiz);
            await almacen.GuardarAsync("n/1.xml", CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-000000000001", "N"), default);
            await almacen.GuardarAsync("n/2.xml", "roto"u8.ToArray(), default);
            // Local factory for a downloaded CFDI whose Uuid is "U" plus its id and whose path may
            // be null.
            CfdiDescargado Cfdi(int id, string? ruta) => new() { Id = id, Uuid = "U" + id, RutaArchivo = ruta };

            var lectura = await LectorRecibosNomina.LeerAsync(almacen,
                [Cfdi(1, "n/1.xml"), Cfdi(2, "n/2.xml"), Cfdi(3, null), Cfdi(4, "n/no-existe.xml")], default);

            var recibo = Assert.Single(lectura.Recibos);
            // The receipt is keyed by the CfdiDescargado's id and Uuid, not by the UUID inside the
            // XML.
            Assert.Equal((1, "U1"), (recibo.CfdiId, recibo.Uuid));
            // Three failures: the unparsable file, the null path and the path with no stored file.
            Assert.Equal(3, lectura.LecturasFallidas);
        }
        finally
        {
            Directory.Delete(raiz, true);
        }
    }

    [Fact]
    public async Task ElReporteDeAvisosGuardaElTipoDeAvisoYLaSuspensionSinTipoDeDescuento()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // A stored payroll CFDI of the company; its file, written below, carries a Nomina
        // complement whose RegistroPatronal matches the report header.
        db.Cfdis.Add(new CfdiDescargado
        {
            EmpresaId = empresa.Id, Uuid = "U1", TipoComprobante = "N", RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA",
            RutaArchivo = "n/1.xml", Estado = EstadoCfdi.Descargado,
        });
        db.SaveChanges();
        var raiz = Directory.CreateTempSubdirectory("avisos-").FullName;
        try
        {
            var almacen = new AlmacenArchivosDisco(raiz);
            // Inserts the Nomina complement into the type-N fixture by plain text replacement just
            // after the Complemento opening tag.
            var nomina = Encoding.UTF8.GetString(CfdiDePrueba.Xml("ab12cd34-0000-4000-8000-000000000001", "N")).Replace("<cfdi:Complemento>",
                """<cfdi:Complemento><nomina12:Nomina xmlns:nomina12="http://www.sat.gob.mx/nomina12"><nomina12:Emisor RegistroPatronal="A1234567890"/></nomina12:Nomina>""");
            await almacen.GuardarAsync("n/1.xml", Encoding.UTF8.GetBytes(nomina), default);
            double[] columnas = [40, 110, 170, 260, 310, 370, 430, 490, 550];
            // Places one row's cells at the fixed x positions in columns, all at height y; a row
            // with fewer cells leaves its last columns empty.
            IEnumerable<(double, double, string)> Renglon(double y, params string[] celdas) => celdas.Select((c, i) => (columnas[i], y, c));
            // Each tuple is x, y and text: the title and header lines, the column names at y 100,
            // then a retention with a 1000-peso discount and a suspension with no discount.
            var pdf = PdfDePrueba.Hoja([
                (40, 40, "Reporte de Avisos de Retencion y Suspension de Descuentos"),
                (40, 60, "Registro Patronal: A1234567890"), (40, 75, "Total de avisos: 2"),
                .. Renglon(100, "Numero", "Numero", "Folio", "Nombre", "Tipo", "Motivo", "Fecha", "Descuento", "Tipo"),
                .. Renglon(140, "12345678901", "1234567890", "R0000000000001", "JUAN", "Retencion", "Alta", "15/01/2025", "1000", "Pesos"),
                .. Renglon(160, "12345678902", "1234567891", "S0000000000002", "ANA", "Suspension", "Baja", "01/02/2025"),
            ]);

            var r = await new ServicioAvisosInfonavit(db, almacen, TimeProvider.System).SubirReporteAsync(empresa.Id, "avisos.pdf", pdf, "admin", default);

            Assert.True(r.Exito, r.Mensaje);
            // The retention is stored as aviso type 01 with discount type 02 for Pesos, and the
            // suspension as type 03 with an empty discount type.
            Assert.Equal([("R0000000000001", "01", "02"), ("S0000000000002", "03", "")],
                db.AvisosInfonavit.OrderBy(a => a.Folio).AsEnumerable().Select(a => (a.Folio, a.TipoAviso, a.TipoDescuento)));
        }
        finally
        {
            Directory.Delete(raiz, true);
        }
    }
}
