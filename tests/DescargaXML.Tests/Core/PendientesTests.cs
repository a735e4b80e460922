/*
 * Tests the ordering and grouping of pending-item cards, and the detection of late cancellations.
 * The first test builds four cards and checks OrdenPendientes.Aplicar under the default order, an
 * unknown key, and the vencimiento, empresa and horas keys. It then groups the default result by
 * classification. The second test seeds a BaseDePrueba database with cancelled CFDIs and monthly
 * declarations, then checks which items FuenteCancelacionesTardias reports, with their severity,
 * reason text and link.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Tests.Core;

public class PendientesTests
{
    /// <summary>
    /// Only id, type, severity, due date, company name and hours vary. Every card is open, belongs
    /// to the same RFC and period 2025-1, and is created at 1 Jan 2025 plus id hours, so creation
    /// order follows id.
    /// </summary>
    private static TarjetaPendiente Tarjeta(int id, TipoPendiente tipo, SeveridadPendiente severidad, DateOnly? vence,
        string empresa = "Empresa", decimal horas = 0m)
        => new(id, 1, "AAA010101AAA", empresa, tipo, 2025, 1, severidad, "", null, EstadoPendiente.Abierto, null, false,
            vence, false, new DateTime(2025, 1, 1).AddHours(id), null, null, Horas: horas);

    [Fact]
    public void ElOrdenVaPorUrgenciaSinColumnaYDesempataPorUrgenciaConColumna()
    {
        var tarjetas = new[]
        {
            Tarjeta(1, TipoPendiente.Declaracion, SeveridadPendiente.Baja, new(2025, 1, 5), "Beta", 2m),
            Tarjeta(2, TipoPendiente.OpinionNegativa, SeveridadPendiente.Alta, null, "alfa", 1m),
            Tarjeta(3, TipoPendiente.Declaracion, SeveridadPendiente.Alta, new(2025, 1, 9), "Gama", 1m),
            Tarjeta(4, TipoPendiente.Declaracion, SeveridadPendiente.Media, new(2025, 1, 1), "Alfa", 3m),
        };

        // The default order puts both Alta cards (3, then 2) ahead of Media card 4 and Baja card
        // 1.
        Assert.Equal([3, 2, 4, 1], OrdenPendientes.Aplicar(tarjetas, null, false).Select(t => t.Id));
        // An unknown key falls back to the default order, and the descending flag has no effect,
        // giving the same sequence.
        Assert.Equal([3, 2, 4, 1], OrdenPendientes.Aplicar(tarjetas, "desconocida", true).Select(t => t.Id));
        // Normalizar trims and lowercases the key, which is why the padded, capitalized key on the
        // next line still selects due-date order.
        Assert.Equal("vencimiento", OrdenPendientes.Normalizar(" Vencimiento "));
        // Due dates ascend: Jan 1 (card 4), Jan 5 (card 1), Jan 9 (card 3). Card 2 has no due date
        // and sorts last.
        Assert.Equal([4, 1, 3, 2], OrdenPendientes.Aplicar(tarjetas, " Vencimiento ", false).Select(t => t.Id));
        // Empresa sin distinguir mayúsculas; el empate alfa/Alfa se resuelve por severidad.
        Assert.Equal([2, 4, 1, 3], OrdenPendientes.Aplicar(tarjetas, "empresa", false).Select(t => t.Id));
        // Hours descending gives 3 (card 4) and 2 (card 1). Cards 3 and 2 tie at 1 and keep the
        // default urgency order.
        Assert.Equal([4, 1, 3, 2], OrdenPendientes.Aplicar(tarjetas, "horas", true).Select(t => t.Id));

        // Grouping keeps the incoming order within each group, so Declaraciones holds 3, 4, 1 as
        // they appeared in [3, 2, 4, 1], and Opiniones holds 2.
        var grupos = OrdenPendientes.PorClasificacion(OrdenPendientes.Aplicar(tarjetas, null, false));
        Assert.Equal(["Declaraciones", "Opiniones"], grupos.Select(g => g.Titulo));
        Assert.Equal([3, 4, 1], grupos[0].Tarjetas.Select(t => t.Id));
    }

    [Fact]
    public async Task CancelacionesTardiasMarcaLasCanceladasDespuesDePresentarLaDeclaracionDelMes()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();

        // Every CFDI here is cancelled. The emitido flag decides which side holds the company RFC,
        // with CLI as the counterparty for emitted items and PRO for received ones.
        CfdiDescargado Cancelado(string uuid, string tipo, bool emitido, DateTime fecha, DateTime? cancelacionSat,
            DateTime? fechaPago = null, DateTime? detectadaUtc = null) => new()
        {
            EmpresaId = empresa.Id, Uuid = uuid, TipoComprobante = tipo, Fecha = fecha, FechaPago = fechaPago,
            RfcEmisor = emitido ? empresa.Rfc : "PRO010101AAA", RfcReceptor = emitido ? "CLI010101AAA" : empresa.Rfc,
            NombreEmisor = "Proveedor", NombreReceptor = "Cliente",
            EsCancelado = true, FechaCancelacionSat = cancelacionSat, FechaDeteccionCancelacionUtc = detectadaUtc,
        };
        db.Cfdis.AddRange(
            Cancelado("aaaaaaaa-0000-0000-0000-000000000001", "I", true, new(2025, 3, 10), new(2025, 4, 20)),
            // Cancelado antes de presentar: no cuenta.
            Cancelado("aaaaaaaa-0000-0000-0000-000000000002", "I", false, new(2025, 3, 12), new(2025, 4, 10)),
            // Pago: su mes es el de la fecha de pago; cuenta por su detección.
            Cancelado("aaaaaaaa-0000-0000-0000-000000000003", "P", false, new(2025, 1, 2), null, new(2025, 3, 20), new(2025, 5, 1, 18, 0, 0)),
            // Febrero no se declaró.
            Cancelado("aaaaaaaa-0000-0000-0000-000000000004", "I", true, new(2025, 2, 10), new(2025, 4, 1)),
            // Egreso: fuera de los tipos revisados.
            Cancelado("aaaaaaaa-0000-0000-0000-000000000005", "E", true, new(2025, 3, 10), new(2025, 4, 20)),
            // 2023 queda fuera de la ventana (este ejercicio y el anterior).
            Cancelado("aaaaaaaa-0000-0000-0000-000000000006", "I", true, new(2023, 3, 10), new(2023, 4, 20)));
        // Only March 2025 and March 2023 have filings. February 2025 has none, which is why uuid 4
        // is left out.
        db.DeclaracionesSat.AddRange(
            new DeclaracionSat { EmpresaId = empresa.Id, Familia = FamiliaDeclaracion.Mensual, NumeroOperacion = "1", Ejercicio = 2025, Periodo = 3, FechaPresentacion = new(2025, 4, 15) },
            new DeclaracionSat { EmpresaId = empresa.Id, Familia = FamiliaDeclaracion.Mensual, NumeroOperacion = "2", Ejercicio = 2023, Periodo = 3, FechaPresentacion = new(2023, 4, 15) });
        db.SaveChanges();

        // The reference date is passed in rather than read from a clock, so the window of years is
        // fixed for the test.
        var detectados = await new FuenteCancelacionesTardias(db).DetectarAsync(empresa, new DateOnly(2025, 6, 1), default);

        // Only uuid 1 and uuid 3 qualify. Uuid 1 is emitted March income cancelled on 20 Apr,
        // after the 15 Apr filing. Uuid 3 is a payment placed in March by its payment date and
        // detected on 1 May. Keys come back uppercase.
        Assert.Equal(["AAAAAAAA-0000-0000-0000-000000000001", "AAAAAAAA-0000-0000-0000-000000000003"], detectados.Select(d => d.Clave));
        Assert.All(detectados, d => Assert.Equal((TipoPendiente.CancelacionTardia, 2025, 3), (d.Tipo, d.Ejercicio!.Value, d.Periodo!.Value)));
        // The emitted invoice ranks Media and the received payment ranks Baja.
        Assert.Equal([SeveridadPendiente.Media, SeveridadPendiente.Baja], detectados.Select(d => d.Severidad));
        Assert.Contains("emitido a Cliente cancelado el 20/04/2025", detectados[0].Motivo);
        Assert.Contains("recibido de Proveedor cancelado el 01/05/2025", detectados[1].Motivo);
        // For a received item, the link filters on the issuer's RFC as counterparty.
        Assert.Contains("RfcContraparte=PRO010101AAA", detectados[1].Enlace);
    }
}
