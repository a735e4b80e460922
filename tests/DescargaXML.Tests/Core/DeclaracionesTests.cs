/*
 * Tests declaration handling. ServicioIngresosDeclaracion reads income figures from stored
 * declaration PDFs into the database. LectorIngresosDeclaracion turns positioned PDF words into
 * income lines and invoice counts, and LectorTarjetasAnual reads annual declaration cards from
 * HTML. The first test swaps the service's Extraer and Lector delegates for stubs. It therefore
 * covers which declarations get read, what is persisted and how a missing PDF is recorded, not the
 * PDF parsing itself.
 */
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public class DeclaracionesTests
{
    [Fact]
    public async Task LosIngresosLeidosDelResumenReemplazanLosAnterioresYSinPdfQuedaAnotado()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var moral = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Moral" };
        var fisica = new Empresa { Rfc = "FISA010101AAA", RazonSocial = "Física" };
        db.Empresas.AddRange(moral, fisica);
        db.SaveChanges();
        var archivo = new ArchivoAlmacen { EmpresaId = moral.Id, RutaRelativa = "decl/1.pdf", Carpeta = "2025-03", Tipo = TipoArchivoAlmacen.DeclaracionMensual };
        db.ArchivosAlmacen.Add(archivo);
        db.SaveChanges();
        // Local factory for a monthly declaration of period 3 with one declaration document; a
        // null archivoId leaves that document without a stored file.
        DeclaracionSat Mensual(Empresa e, string numero, int? archivoId) => new()
        {
            EmpresaId = e.Id, Familia = FamiliaDeclaracion.Mensual, NumeroOperacion = numero, Ejercicio = 2025, Periodo = 3,
            Documentos = [new DocumentoDeclaracion { TipoDocumento = TipoDocumentoDeclaracion.Declaracion, ArchivoId = archivoId }],
        };
        var conPdf = Mensual(moral, "1", archivo.Id);
        // This existing "Viejo" income line must be gone after the read, leaving only the two
        // lines from the stub.
        conPdf.Ingresos.Add(new IngresoDeclaracion { Tipo = TipoIngresoDeclarado.Facturados, Concepto = "Viejo", Importe = 1m });
        var sinPdf = Mensual(moral, "2", null);
        // The third declaration belongs to the other company but points at the same stored file;
        // the asserted count and call counter show it is not read.
        db.DeclaracionesSat.AddRange(conPdf, sinPdf, Mensual(fisica, "3", archivo.Id));
        db.SaveChanges();

        var raiz = Directory.CreateTempSubdirectory("declaraciones-").FullName;
        try
        {
            var almacen = new AlmacenArchivosDisco(raiz);
            // Only decl/1.pdf exists on disk, and its content is just a PDF header, because the
            // stubbed Extraer ignores its input.
            await almacen.GuardarAsync("decl/1.pdf", "%PDF-1.4"u8.ToArray(), default);
            var leidos = 0;
            var servicio = new ServicioIngresosDeclaracion(db, TimeProvider.System, documentos: new DocumentosAlmacen(db, almacen))
            {
                Extraer = _ => [],
                Lector = _ =>
                {
                    // Counts Lector calls, so the test can prove that no declaration reaches the
                    // reader twice.
                    leidos++;
                    // The fixed result carries 10 current and 2 cancelled invoices; the assertions
                    // show these land only on the Facturados line, with the order values 1 and 2
                    // given here.
                    return new ResultadoIngresos(EstadoIngresosDeclaracion.Leidos,
                        [new(TipoIngresoDeclarado.Facturados, "Facturados", 1000m, 1), new(TipoIngresoDeclarado.Adicional, "Intereses", 50m, 2)],
                        10, 2, null);
                },
            };

            Assert.Equal(1, await servicio.LeerPendientesAsync());
            Assert.Equal(1, leidos);

            using var lectura = baseDePrueba.Crear();
            var leida = await lectura.DeclaracionesSat.Include(d => d.Ingresos).SingleAsync(d => d.Id == conPdf.Id);
            Assert.Equal(EstadoIngresosDeclaracion.Leidos, leida.IngresosLeidos);
            Assert.Equal([("Facturados", 1000m, (int?)10, (int?)2), ("Intereses", 50m, null, null)],
                leida.Ingresos.OrderBy(i => i.Orden).Select(i => (i.Concepto, i.Importe, i.FacturasVigentes, i.FacturasCanceladas)));
            var sin = await lectura.DeclaracionesSat.SingleAsync(d => d.Id == sinPdf.Id);
            // The declaration without a file stays SinLeer with the reason recorded, yet still
            // gets IngresosLeidosUtc set.
            Assert.Equal((EstadoIngresosDeclaracion.SinLeer, "PDF no disponible"), (sin.IngresosLeidos, sin.IngresosMotivo));
            Assert.NotNull(sin.IngresosLeidosUtc);

            // Una nueva pasada de las desatendidas ya no la vuelve a intentar.
            Assert.Equal(0, await servicio.LeerPendientesNuevasAsync(moral.Id, default));
            // The counter staying at 1 confirms that neither the read declaration nor the one
            // without a PDF went back to Lector.
            Assert.Equal(1, leidos);
        }
        finally
        {
            Directory.Delete(raiz, true);
        }
    }

    [Fact]
    public void LosRenglonesDeFacturasCuentanSuUltimaCifraYSinImporteDeNominalesNoCuadra()
    {
        // Each PalabraPdf is text, x, y and page. The y values 100, 120 and 140 form three rows: a
        // nominal/invoiced income row ending in 5,000, a month row with 200 and 5,000, and a
        // nominal income row ending in 5,000.
        PalabraPdf[] palabras =
        [
            new("INGRESOS", 10, 100, 1), new("NOMINALES", 60, 100, 1), new("FACTURADOS", 120, 100, 1), new("5,000", 400, 100, 1),
            new("ENERO", 10, 120, 1), new("200", 300, 120, 1), new("5,000", 400, 120, 1),
            new("INGRESOS", 10, 140, 1), new("NOMINALES", 60, 140, 1), new("5,000", 400, 140, 1),
        ];

        var leido = LectorIngresosDeclaracion.Leer(palabras, TipoPersona.Moral);
        Assert.Equal((EstadoIngresosDeclaracion.Leidos, (int?)5000, (int?)200), (leido.Estado, leido.FacturasVigentes, leido.FacturasCanceladas));
        // Dropping the last word leaves the nominal income row without an amount, and the reader
        // then reports NoCuadra instead of Leidos.
        Assert.Equal(EstadoIngresosDeclaracion.NoCuadra, LectorIngresosDeclaracion.Leer(palabras[..^1], TipoPersona.Moral).Estado);
    }

    [Fact]
    public void LaTarjetaAnualTraeSuTipoDeDeclaracion()
    {
        const string html = """
            <div class="panel panel-default">
              <label class="control-label">No. de Operación:</label> <div class="form-control">12345678</div>
              <label class="control-label">Tipo de Decl. Anual:</label> <div class="form-control">DECLARACION ORDINARIA</div>
              <label class="control-label">Fecha de Presentación:</label> <div class="form-control">30/03/2025</div>
              <a onclick="generaArchivo(2024, 1, 'https://sat.example/file.pdf?id=1')">PDF</a>
            </div>
            """;

        // The card must yield exactly one result, and only its declaration type is asserted.
        Assert.Equal("DECLARACION ORDINARIA", Assert.Single(LectorTarjetasAnual.Leer(html)).TipoDeclaracion);
    }
}
