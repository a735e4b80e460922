/*
 * Tests the reporting layer. It covers IVA rate classification, document search parsing, catalogue
 * lookups and RFC validation, then database-backed reports. Helpers seed two companies and build
 * CFDIs with a chosen direction, type, date, use and payment form, while CargarAsync goes through
 * the XML importer so relations and taxes are stored as in normal loading. The report tests cover
 * SQL list filters, the IEPS range and UUID search, a PPD balance lowered by a payment, payment
 * tax columns, and a dashboard count for a foreign-currency invoice.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Core.Reportes.Ieps;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class ReportesTests
{
    [Fact]
    public void ClasificaLaTasaDeIvaPorFactorYTasaExacta()
    {
        // This local helper builds a tax line with only the factor and the rate set.
        TasaIva De(string? factor, decimal? tasa) => ClasificacionIva.Clasificar(new CfdiImpuesto { TipoFactor = factor, TasaOCuota = tasa });

        // The factor is compared trimmed and without regard to case, and Exento wins even with a
        // 0.16 rate.
        Assert.Equal(TasaIva.Exento, De(" exento ", 0.16m));
        // Rates match by decimal value, so 0.160000 counts as 16%.
        Assert.Equal(TasaIva.Iva16, De("Tasa", 0.160000m));
        Assert.Equal(TasaIva.Iva8, De("Tasa", 0.08m));
        Assert.Equal(TasaIva.Tasa0, De("Tasa", 0m));
        // A rate other than 0, 8% or 16%, or a missing rate, is OtraTasa.
        Assert.Equal(TasaIva.OtraTasa, De("Tasa", 0.11m));
        Assert.Equal(TasaIva.OtraTasa, De("Tasa", null));
    }

    [Fact]
    public void InterpretaLaBusquedaDeDocumento()
    {
        Assert.Equal((TipoBusquedaDocumento.Ninguna, ""), BusquedaDocumento.Interpretar("   "));
        // A full UUID is trimmed, uppercased and searched exactly.
        Assert.Equal((TipoBusquedaDocumento.UuidExacto, "0A1B2C3D-0000-4000-8000-00000000ABCD"),
            BusquedaDocumento.Interpretar(" 0a1b2c3d-0000-4000-8000-00000000abcd "));
        // Eight characters followed by a hyphen start a UUID prefix, and so do further groups that
        // keep that shape.
        Assert.Equal((TipoBusquedaDocumento.PrefijoUuid, "0A1B2C3D-"), BusquedaDocumento.Interpretar("0a1b2c3d-"));
        Assert.Equal((TipoBusquedaDocumento.PrefijoUuid, "0A1B2C3D-00"), BusquedaDocumento.Interpretar("0a1b2c3d-00"));
        // Ocho caracteres sin guion, o un guion fuera de su sitio, son serie y folio.
        Assert.Equal((TipoBusquedaDocumento.Documento, "0A1B2C3D"), BusquedaDocumento.Interpretar("0a1b2c3d"));
        // As a document search, hyphens and spaces are removed and letters are uppercased.
        Assert.Equal((TipoBusquedaDocumento.Documento, "FA0012"), BusquedaDocumento.Interpretar("fa-00 12"));
        Assert.Equal((TipoBusquedaDocumento.Documento, "0A1B2C3D0"), BusquedaDocumento.Interpretar("0a1b2c3d-0-"));
    }

    [Fact]
    public void ElCatalogoSatDescribeClavesYValidaRfc()
    {
        // Known payment-form keys are trimmed and shown as key plus description. Unknown keys come
        // back trimmed and unchanged.
        Assert.Equal("01 Efectivo", CatalogoSat.DescribirFormaPago(" 01 "));
        Assert.Equal("ZZ", CatalogoSat.DescribirFormaPago(" ZZ "));
        Assert.Equal("", CatalogoSat.DescribirUsoCfdi(null));
        // Usage keys are uppercased before lookup.
        Assert.StartsWith("G03 ", CatalogoSat.DescribirUsoCfdi("g03"));
        Assert.Contains("XAXX010101000", CatalogoSat.RfcGenericos);
        // RFC validation trims, ignores case and accepts Ñ among the leading letters.
        Assert.True(CatalogoSat.EsRfcValido(" abc010101ab1 "));
        Assert.True(CatalogoSat.EsRfcValido("ÑABC010101AB1"));
        // Two leading letters, or a date part with only five digits, fail validation.
        Assert.False(CatalogoSat.EsRfcValido("AB010101AB1"));
        Assert.False(CatalogoSat.EsRfcValido("ABC01010AB1"));
    }

    /// <summary>
    /// Both companies are saved at once so their generated ids are ready for the CFDI helpers.
    /// </summary>
    private static (Empresa, Empresa) Sembrar(AppDbContext db)
    {
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        var otra = new Empresa { Rfc = "OTR010101AAA", RazonSocial = "Otra" };
        db.Empresas.AddRange(empresa, otra);
        db.SaveChanges();
        return (empresa, otra);
    }

    /// <summary>
    /// Each UUID ends in n padded to twelve digits. With emitido set, the company is the issuer and
    /// the counterparty the receiver; otherwise the roles are reversed.
    /// </summary>
    private static CfdiDescargado Cfdi(Empresa empresa, int n, bool emitido, string tipo, DateTime fecha, string? uso = null,
        string? forma = null, string contraparte = "CLI010101AAA") => new()
    {
        EmpresaId = empresa.Id, Uuid = $"CCCCCCCC-0000-0000-0000-{n:D12}", TipoComprobante = tipo, Fecha = fecha,
        RfcEmisor = emitido ? empresa.Rfc : contraparte, RfcReceptor = emitido ? contraparte : empresa.Rfc,
        UsoCfdi = uso, FormaPago = forma, Estado = EstadoCfdi.Descargado,
    };

    [Fact]
    public async Task LosFiltrosDeReporteNormalizanEnSqlComoLaSeleccion()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var (empresa, otra) = Sembrar(db);
        var dia = new DateTime(2025, 5, 1);
        db.Cfdis.AddRange(
            Cfdi(empresa, 1, true, "I", dia, " g03", "01"),
            Cfdi(empresa, 2, true, "E", dia, null, " "),
            Cfdi(empresa, 3, false, "I", dia, "G03", "99", "PRO010101AAA"),
            Cfdi(empresa, 4, false, "P", dia, "S01", "03", "PRO010101AAA"));
        db.SaveChanges();

        // Runs a filter over the untracked set and returns the matching ids in id order.
        async Task<int[]> Ids(Func<IQueryable<CfdiDescargado>, IQueryable<CfdiDescargado>> filtro)
            => (await filtro(db.Cfdis.AsNoTracking()).OrderBy(c => c.Id).Select(c => c.Id).ToListAsync()).ToArray();
        // n holds the four seeded ids in insert order, so n[0] is CFDI 1.
        var n = (await db.Cfdis.OrderBy(c => c.Id).Select(c => c.Id).ToListAsync()).ToArray();

        // Form 01 matches CFDI 1. The "sin" entry matches CFDI 2, whose form is only whitespace,
        // so blank forms are trimmed in SQL.
        Assert.Equal([n[0], n[1]], await Ids(q => q.PorFormasPago(SeleccionLista.Incluir(["01", "sin"]))));
        // Excluding type i, compared without regard to case, leaves the E and P documents.
        Assert.Equal([n[1], n[3]], await Ids(q => q.PorTiposComprobante(SeleccionLista.Excluir(["i"]))));
        // The counterparty match ignores case and finds only CFDIs 3 and 4, whose issuer is PRO.
        Assert.Equal([n[2], n[3]], await Ids(q => q.PorContrapartes(SeleccionLista.Incluir(["pro010101aaa"]))));
        // An empty selection matches nothing.
        Assert.Empty(await Ids(q => q.PorContrapartes(SeleccionLista.Ninguna)));
        // Uso G03 para lo emitido; todo menos G03 para lo recibido.
        Assert.Equal([n[0], n[3]], await Ids(q => q.PorUsosCfdi(new UsosPorSentido(SeleccionLista.Incluir(["G03"]), SeleccionLista.Excluir(["G03"])))));
        // Ambas applies one selection to both directions, and G03 matched after trimming picks
        // emitted CFDI 1 and received CFDI 3.
        Assert.Equal([n[0], n[2]], await Ids(q => q.PorUsosCfdi(UsosPorSentido.Ambas(SeleccionLista.Incluir(["G03"])))));
        // An empty company list means no company filter. A list holding only the other company
        // matches none.
        Assert.Equal(n, await Ids(q => q.PorEmpresas([])));
        Assert.Empty(await Ids(q => q.PorEmpresas([otra.Id])));
    }

    [Fact]
    public async Task LaRevisionIepsLeeIngresosYEgresosVigentesDelRangoOElUuidPedido()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var (empresa, otra) = Sembrar(db);
        // CFDI 7 is dated January, outside the May range, and is kept to test lookup by UUID.
        var fuera = Cfdi(empresa, 7, true, "I", new(2025, 1, 10));
        // Of the May data, only CFDI 1 (emitted income) and CFDI 2 (received expense at 23:59 on
        // the last day) should appear. CFDI 3 is a payment, 4 gets cancelled, 5 is set to Conocido
        // and 6 belongs to the other company.
        db.Cfdis.AddRange(
            Cfdi(empresa, 1, true, "I", new(2025, 5, 1)),
            Cfdi(empresa, 2, false, "E", new(2025, 5, 31, 23, 59, 0), contraparte: "PRO010101AAA"),
            Cfdi(empresa, 3, true, "P", new(2025, 5, 10)),
            Cfdi(empresa, 4, true, "I", new(2025, 5, 10)),
            Cfdi(empresa, 5, true, "I", new(2025, 5, 10)),
            Cfdi(otra, 6, true, "I", new(2025, 5, 10)),
            fuera);
        db.SaveChanges();
        var cancelado = db.Cfdis.Single(c => c.Uuid.EndsWith("4"));
        cancelado.EsCancelado = true;
        db.Cfdis.Single(c => c.Uuid.EndsWith("5")).Estado = EstadoCfdi.Conocido;
        db.SaveChanges();

        var reporte = new ReporteRevisionIeps(db);
        var mayo = new ParametrosRevisionIeps([empresa.Id], new(2025, 5, 1), new(2025, 5, 31), SeleccionLista.Todas, SoloErrores: false);
        var r = await reporte.GenerarAsync(mayo, default);

        Assert.Equal(["CCCCCCCC-0000-0000-0000-000000000001"], r.Emitidas.Renglones.Select(x => x.Uuid));
        Assert.Equal(["CCCCCCCC-0000-0000-0000-000000000002"], r.Recibidas.Renglones.Select(x => x.Uuid));
        // Excluding the only supplier empties the received side.
        Assert.Empty((await reporte.GenerarAsync(mayo with { Contrapartes = SeleccionLista.Excluir(["PRO010101AAA"]) }, default)).Recibidas.Renglones);

        // A UUID given in lowercase with a leading space takes over from the date range and finds
        // the January CFDI.
        var porUuid = await reporte.GenerarAsync(mayo with { Uuid = " " + fuera.Uuid.ToLowerInvariant() }, default);
        Assert.Equal([fuera.Uuid], porUuid.Emitidas.Renglones.Select(x => x.Uuid));
    }

    /// <summary>Sube los XML por la carga manual, que guarda relaciones e impuestos como el programa.</summary>
    private static async Task<Empresa> CargarAsync(AppDbContext db, params byte[][] xmls)
    {
        var (empresa, _) = Sembrar(db);
        // Stored files go to a temporary folder that is deleted after import, because the tests
        // only read the database.
        var carpeta = Directory.CreateTempSubdirectory("carga-");
        var importador = new ImportadorXml(db, new AlmacenArchivosDisco(carpeta.FullName));
        foreach (var xml in xmls)
            Assert.True((await importador.ImportarAsync(empresa.Id, "cfdi.xml", xml, default)).Importado);
        carpeta.Delete(true);
        return empresa;
    }

    [Fact]
    public async Task ElComplementoDePagoBajaElSaldoDeLaFacturaPpd()
    {
        using var baseDePrueba = new BaseDePrueba();
        const string factura = "AB12CD34-0000-4000-8000-000000000001";
        var empresa = await CargarAsync(baseDePrueba.Crear(), CfdiDePrueba.Xml(factura, metodo: "PPD"),
            CfdiDePrueba.Pago("AB12CD34-0000-4000-8000-000000000002", factura));

        var r = await new ReporteEstadoCuenta(baseDePrueba.Crear()).GenerarAsync(new ParametrosEstadoCuenta(
            [empresa.Id], LadoEstadoCuenta.Clientes, new(2025, 3, 31), SeleccionLista.Todas, false, true), default);
        // A single client invoice remains, with a balance of 580 after the payment is applied.
        Assert.Equal(580m, Assert.Single(r.Facturas).Saldo);
    }

    [Fact]
    public async Task LasColumnasDeImpuestosDeUnPagoSalenDeSuComplemento()
    {
        using var baseDePrueba = new BaseDePrueba();
        await CargarAsync(baseDePrueba.Crear(), CfdiDePrueba.Pago("AB12CD34-0000-4000-8000-000000000002", "AB12CD34-0000-4000-8000-000000000001"));

        var pago = await baseDePrueba.Crear().Cfdis.Include(c => c.Impuestos).SingleAsync();
        // Transferred IVA, retained ISR and retained IVA in pesos are read from the payment's
        // complement.
        var d = DesgloseImpuestosHistorial.Calcular(pago, pago.Impuestos);
        Assert.Equal(((decimal?)80m, (decimal?)50m, (decimal?)53.33m), (d.IvaTrasladadoMxn, d.IsrRetenidoMxn, d.IvaRetenidoMxn));
    }

    [Fact]
    public async Task ElTableroCuentaAparteLaFacturaSinEquivalenciaEnPesos()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // A USD invoice with no exchange rate, so its peso amount is unknown.
        db.Cfdis.Add(new CfdiDescargado
        {
            EmpresaId = empresa.Id, Uuid = "AB12CD34-0000-4000-8000-0000000000BB", RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA",
            NombreReceptor = "Cliente", TipoComprobante = "I", Fecha = new(2025, 3, 4), MetodoPago = "PUE", Total = 100m, Moneda = "USD",
            Estado = EstadoCfdi.Descargado,
        });
        db.SaveChanges();

        var datos = await new TableroEmpresa(db, new ReporteIngresosEgresos(db), new ReporteIvaPorPeriodo(db))
            .GenerarAsync(empresa.Id, 2025, 3, new DateTime(2025, 3, 31), default);

        // It is counted once as lacking an exchange rate. In the client table it shows up only in
        // the others count, with no row of its own.
        Assert.Equal(1, datos.SinTipoCambio);
        Assert.Equal((0, 1), (datos.Clientes.Filas.Count, datos.Clientes.OtrosCantidad));
    }
}
