/*
 * Tests the monthly VAT determination. CalculadoraDeterminacionIva.Calcular works on one
 * EntradaDeterminacion with no database and is traced here with hand-computed figures.
 * ServicioDecisionesIva runs against the SQLite test database and covers per-CFDI destination
 * decisions, the yearly method and factor, and per-payment proportionality. Its writes must stay
 * within the caller's company, reject closed months, and validate percentages and factors.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class IvaTests
{
    /// <summary>
    /// A type-I row with no amounts; each test sets only the fields it needs through a with
    /// expression.
    /// </summary>
    private static RenglonIva Renglon(int id, LadoIva lado) => new()
    {
        CfdiId = id, Uuid = "U" + id, Lado = lado, Tipo = "I", FechaFlujo = new DateTime(2025, 5, 10),
    };

    /// <summary>
    /// Input for a fixed period with the given method, incoming balance in favour and rows; the
    /// remaining positional arguments stay null, zero or empty.
    /// </summary>
    private static EntradaDeterminacion Entrada(MetodoIva metodo, decimal saldoAFavor, params RenglonIva[] renglones)
        => new(2025, 5, metodo, null, renglones, 0m, saldoAFavor, []);

    [Fact]
    public void ProporcionMensualAcreditaPorDestinoConLaProporcionDelMes()
    {
        var r = CalculadoraDeterminacionIva.Calcular(Entrada(MetodoIva.ProporcionMensual, 50m,
            // Emitidas: 800 gravado y 200 a tasa 0 entre 1,250 con lo exento dan factor 0.8.
            Renglon(1, LadoIva.Emitido) with { Base16 = 800m, Iva16 = 128m, Base0 = 200m },
            Renglon(2, LadoIva.Emitido) with { BaseExenta = 250m },
            // Recibidas.
            Renglon(3, LadoIva.Recibido) with { Iva16 = 160m },
            Renglon(4, LadoIva.Recibido) with { Iva16 = 80m, Destino = DestinoIva.UsoComun },
            Renglon(5, LadoIva.Recibido) with { Iva16 = 16m, Destino = DestinoIva.Porcentaje, Porcentaje = 25m },
            Renglon(6, LadoIva.Recibido) with { Iva16 = 32m, Destino = DestinoIva.Exento },
            // La retención se topa al traslado y toma la misma fracción.
            Renglon(7, LadoIva.Recibido) with { Iva16 = 160m, IvaRetenido = 200m, Destino = DestinoIva.Porcentaje, Porcentaje = 50m },
            // Sin tipo de cambio: no se suma y se avisa una vez.
            Renglon(8, LadoIva.Recibido) with { Iva16 = 999m, SinTipoCambio = true }));

        Assert.Equal(0.8m, r.Factor);
        Assert.Equal(128m, r.Trasladado);
        // 164 = 160 from row 3 plus 25 % of 16 from row 5; row 8's 999 appears in no total.
        Assert.Equal(164m, r.AcreditableDirecto);
        // 64 = the 80 of common-use VAT in row 4 × factor 0.8.
        Assert.Equal(64m, r.AcreditableProporcional);
        // 140 = 20 % of row 4 (16) + 75 % of row 5 (12) + all of row 6 (32) + the other half of
        // row 7 (80).
        Assert.Equal(140m, r.NoAcreditable);
        Assert.Equal(200m, r.RetencionesEfectuadas);
        Assert.Equal(80m, r.DiferidoQueSale);
        // A favor: el saldo que llega no se aplica y queda junto con el resultado.
        Assert.Equal(-100m, r.Resultado);
        Assert.Equal(0m, r.SaldoAFavorAplicado);
        // 150 = the 100 in favour from this month plus the 50 that came in.
        Assert.Equal(150m, r.SaldoRemanente);
        Assert.Equal([TipoAvisoIva.SinTipoCambio], r.Avisos.Select(a => a.Tipo));
    }

    [Fact]
    public void TodoAcreditableTomaElUsoComunComoGravadoYAplicaElSaldoAFavor()
    {
        var r = CalculadoraDeterminacionIva.Calcular(Entrada(MetodoIva.TodoAcreditable, 300m,
            Renglon(1, LadoIva.Emitido) with { Base16 = 6250m, Iva16 = 1000m },
            Renglon(2, LadoIva.Recibido) with { Iva16 = 100m, Destino = DestinoIva.UsoComun }));

        Assert.Equal(1m, r.Factor);
        // With factor 1, the 100 of common-use VAT is credited in full as direct.
        Assert.Equal(100m, r.AcreditableDirecto);
        Assert.Equal(0m, r.AcreditableProporcional);
        Assert.Equal(300m, r.SaldoAFavorAplicado);
        // 600 = 1000 transferred − 100 credited − 300 incoming balance, which is used up entirely.
        Assert.Equal(600m, r.Resultado);
        Assert.Equal(0m, r.SaldoRemanente);
        var aviso = Assert.Single(r.Avisos);
        // The common-use row is still flagged as incompatible with this method.
        Assert.Equal((TipoAvisoIva.DestinoIncompatible, "U2"), (aviso.Tipo, aviso.Uuid));

        var negativo = CalculadoraDeterminacionIva.Calcular(Entrada(MetodoIva.ProporcionMensual, -5m));
        // A negative incoming balance with no activity yields two warnings in this order, and the
        // factor falls back to 1.
        Assert.Equal([TipoAvisoIva.SaldoAFavorNegativo, TipoAvisoIva.SinActividadesParaFactor], negativo.Avisos.Select(a => a.Tipo));
        Assert.Equal(1m, negativo.Factor);
    }

    /// <summary>
    /// Seeds two companies and three received CFDIs, two for the first company. The first CFDI
    /// already has a 40 % decision with a note, and the first company's April determination is
    /// closed. Returns a service on a fresh context, the company id and the CFDI ids.
    /// </summary>
    private static (ServicioDecisionesIva, int, int[]) Preparar(BaseDePrueba baseDePrueba, AppDbContext db)
    {
        var propia = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Propia" };
        var otra = new Empresa { Rfc = "OTR010101AAA", RazonSocial = "Otra" };
        db.Empresas.AddRange(propia, otra);
        db.SaveChanges();
        var cfdis = new[] { propia, propia, otra }.Select((e, i) => new CfdiDescargado
        {
            EmpresaId = e.Id, Uuid = $"bbbbbbbb-0000-0000-0000-00000000000{i}", TipoComprobante = "I",
            RfcEmisor = "PRO010101AAA", RfcReceptor = e.Rfc, Fecha = new DateTime(2025, 5, 3),
        }).ToArray();
        db.Cfdis.AddRange(cfdis);
        db.SaveChanges();
        db.DecisionesIvaCfdi.Add(new DecisionIvaCfdi { CfdiId = cfdis[0].Id, Destino = DestinoIva.Porcentaje, Porcentaje = 40m, Nota = "revisado" });
        db.DeterminacionesIva.Add(new DeterminacionIva { EmpresaId = propia.Id, Anio = 2025, Mes = 4, Version = 1, CerradoUtc = DateTime.UtcNow });
        db.SaveChanges();

        var servicioDb = baseDePrueba.Crear();
        var determinacion = new ServicioDeterminacionIva(servicioDb);
        var servicio = new ServicioDecisionesIva(servicioDb, determinacion, new ServicioFactorAnualIva(servicioDb, determinacion), TimeProvider.System);
        return (servicio, propia.Id, cfdis.Select(c => c.Id).ToArray());
    }

    [Fact]
    public async Task LasDecisionesSoloTocanLaEmpresaLosCamposDadosYLosMesesAbiertos()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var (servicio, empresaId, ids) = Preparar(baseDePrueba, db);

        var cambio = new CambioDecisionIva(Destino: DestinoIva.UsoComun);
        // The list holds a CFDI of the other company and a repeat of the first one, so only two
        // distinct own CFDIs change.
        Assert.Equal(2, await servicio.AplicarAsync(empresaId, 2025, 5, [ids[0], ids[1], ids[2], ids[0]], cambio, 7, default));
        // Reapplying the same change counts nothing, so the result is the number of decisions
        // actually modified.
        Assert.Equal(0, await servicio.AplicarAsync(empresaId, 2025, 5, [ids[0], ids[1]], cambio, 7, default));

        using var lectura = baseDePrueba.Crear();
        var decisiones = await lectura.DecisionesIvaCfdi.OrderBy(d => d.CfdiId).ToListAsync();
        Assert.Equal([ids[0], ids[1]], decisiones.Select(d => d.CfdiId));
        // Switching to common use clears the earlier 40 %, and the given user is stored as the
        // modifier.
        Assert.All(decisiones, d => Assert.Equal((DestinoIva.UsoComun, (decimal?)null, (int?)7), (d.Destino!.Value, d.Porcentaje, d.ModificadoPorId)));
        // Fields outside the change, such as the note, are kept.
        Assert.Equal("revisado", decisiones[0].Nota);

        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.AplicarAsync(
            empresaId, 2025, 5, [ids[0]], new CambioDecisionIva(Destino: DestinoIva.Porcentaje, Porcentaje: 150m), 7, default));
        // April has a closed determination, so any change to it raises MesCerradoException.
        await Assert.ThrowsAsync<MesCerradoException>(() => servicio.AplicarAsync(empresaId, 2025, 4, [ids[0]], cambio, 7, default));
    }

    [Fact]
    public async Task ElMetodoConFactorAnualGuardaElCapturadoYRechazaUnoFueraDeRango()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var (servicio, empresaId, _) = Preparar(baseDePrueba, db);

        // A factor of 1.5 is out of range and is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.GuardarMetodoAsync(empresaId, 2025, MetodoIva.FactorAnual, 1.5m, 7, default));
        await servicio.GuardarMetodoAsync(empresaId, 2025, MetodoIva.FactorAnual, 0.75m, 7, default);
        await servicio.ResponderCompensacionAsync(empresaId, 2025, RespuestaNotasCompensacion.Incluir, 7, default);

        using var lectura = baseDePrueba.Crear();
        var config = await lectura.ConfiguracionesIva.SingleAsync();
        // The captured factor is stored with origin Capturado, and the compensation answer lands
        // on the same single configuration row.
        Assert.Equal((MetodoIva.FactorAnual, 0.75m, OrigenFactorIva.Capturado, RespuestaNotasCompensacion.Incluir),
            (config.Metodo, config.FactorAnual!.Value, config.OrigenFactor!.Value, config.NotasCompensacion));

        await servicio.GuardarMetodoAsync(empresaId, 2025, MetodoIva.TodoAcreditable, null, 7, default);
        using var despues = baseDePrueba.Crear();
        var todo = await despues.ConfiguracionesIva.SingleAsync();
        Assert.Equal((MetodoIva.TodoAcreditable, (decimal?)null, (OrigenFactorIva?)null), (todo.Metodo, todo.FactorAnual, todo.OrigenFactor));
    }

    [Fact]
    public async Task LaProporcionalidadDeUnPagoSeGuardaPorPagoFacturaYParcialidad()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var (servicio, empresaId, ids) = Preparar(baseDePrueba, db);
        // One payment relation on a CFDI of the company and one on the other company's CFDI.
        var propia = new CfdiRelacion { CfdiDescargadoId = ids[0], Origen = OrigenRelacion.Pago, UuidRelacionado = "FACTURA-1", NumParcialidad = 2 };
        var ajena = new CfdiRelacion { CfdiDescargadoId = ids[2], Origen = OrigenRelacion.Pago, UuidRelacionado = "FACTURA-2", NumParcialidad = 1 };
        db.CfdiRelaciones.AddRange(propia, ajena);
        db.SaveChanges();

        // A relation belonging to another company is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.UsarProporcionalAsync(empresaId, 2025, 5, ajena.Id, true, 7, default));
        await servicio.UsarProporcionalAsync(empresaId, 2025, 5, propia.Id, true, 7, default);
        // The second call, by user 8 with false, updates the same decision instead of adding
        // another.
        await servicio.UsarProporcionalAsync(empresaId, 2025, 5, propia.Id, false, 8, default);
        await Assert.ThrowsAsync<MesCerradoException>(() => servicio.UsarProporcionalAsync(empresaId, 2025, 4, propia.Id, true, 7, default));

        var decision = await baseDePrueba.Crear().DecisionesIvaPago.SingleAsync();
        // The single decision is keyed by CFDI, related invoice UUID and partial payment number,
        // and holds the last values written.
        Assert.Equal((ids[0], "FACTURA-1", (int?)2, false, (int?)8),
            (decision.CfdiId, decision.UuidRelacionado, decision.NumParcialidad, decision.UsarProporcional, decision.ModificadoPorId));
    }
}
