/*
 * Tests the storage migration job, the storage review job and the PDF save interceptor, using
 * in-memory SQLite and a temporary directory. Escribir creates files under that directory and can
 * back-date them by two days. The migration test runs the job twice with the same fake queue: the
 * first run records a failure for a missing file, and the second run retries it once the file
 * exists. The review test checks which .tmp files are restored, deleted or kept, and how many
 * missing files are counted. The last test checks a transaction that is disposed without commit.
 */
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Tests.Core;

public sealed class AlmacenTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("almacen-").FullName;

    public void Dispose() => Directory.Delete(_raiz, true);

    private string Escribir(string ruta, string texto, bool viejo = false)
    {
        var completa = Path.Combine(_raiz, ruta);
        Directory.CreateDirectory(Path.GetDirectoryName(completa)!);
        File.WriteAllText(completa, texto);
        // Setting the write time two days back makes a .tmp file count as old for the review job.
        // Files written without viejo keep the current time.
        if (viejo) File.SetLastWriteTimeUtc(completa, DateTime.UtcNow.AddDays(-2));
        return completa;
    }

    [Fact]
    public async Task LaMigracionMueveLosXmlViejosYReintentaLasFallasEnLaSiguienteCorrida()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // The Uuid ends in n padded to twelve digits, e.g. n = 2 gives
        // "EEEEEEEE-0000-0000-0000-000000000002", so the four rows stay distinct.
        CfdiDescargado Cfdi(int n, string? ruta) => new()
        {
            EmpresaId = empresa.Id, Uuid = $"EEEEEEEE-0000-0000-0000-{n:D12}", TipoComprobante = "I", Fecha = new(2025, 3, 4),
            RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA", RutaArchivo = ruta,
        };
        var movido = Cfdi(1, "viejo/a.xml");
        var faltante = Cfdi(2, "viejo/b.xml");
        // Row 3 already sits under "documentos/" and row 4 has no file. Only rows 1 and 2 point at
        // the "viejo/" folder.
        db.Cfdis.AddRange(movido, faltante, Cfdi(3, "documentos/ya/c.xml"), Cfdi(4, null));
        db.SaveChanges();
        // Only a.xml exists before the first run, so moving b.xml fails.
        Escribir("viejo/a.xml", "<a/>");
        // The same queue is given to both runs, so cola.Trabajos shows whether either run enqueued
        // more work.
        var cola = new ColaFalsa();
        var almacen = new AlmacenArchivosDisco(_raiz);

        var primera = await new MigracionAlmacenJob(baseDePrueba.Crear(), almacen, TimeProvider.System, cola).EjecutarAsync(default);

        Assert.Equal(new ResumenMigracion(1, 1, false, 2), primera);
        // The expected destination comes from RutasAlmacen.Xml with the company RFC passed twice,
        // the CFDI date and its Uuid.
        var destino = RutasAlmacen.Xml(empresa.Rfc, empresa.Rfc, movido.Fecha, movido.Uuid);
        // A new context reads the stored path from the database instead of from the entity tracked
        // by db.
        Assert.Equal(destino, baseDePrueba.Crear().Cfdis.Single(c => c.Id == movido.Id).RutaArchivo);
        Assert.Equal("<a/>", File.ReadAllText(Path.Combine(_raiz, destino)));
        // After the move the source file no longer exists, so a.xml is moved rather than copied.
        Assert.False(File.Exists(Path.Combine(_raiz, "viejo/a.xml")));
        // The failure reason names the path that could not be moved.
        Assert.Contains("viejo/b.xml", baseDePrueba.Crear().FallasMigracionAlmacen.Single().Motivo);
        // Lo que falta ya tiene falla: no se encola otra corrida.
        Assert.Empty(cola.Trabajos);

        // Creating b.xml now lets the second run retry the move recorded as failed.
        Escribir("viejo/b.xml", "<b/>");
        var segunda = await new MigracionAlmacenJob(baseDePrueba.Crear(), almacen, TimeProvider.System, cola).EjecutarAsync(default);

        Assert.Equal(new ResumenMigracion(1, 0, true, 1), segunda);
        using var lectura = baseDePrueba.Crear();
        Assert.Empty(lectura.FallasMigracionAlmacen);
        // With no failures left, the second run stamps the migration state as finished.
        Assert.NotNull(lectura.EstadosMigracionAlmacen.Single().MigracionTerminadaUtc);
        // Only the prefix is checked, since the full path comes from RutasAlmacen.
        Assert.StartsWith("documentos/", lectura.Cfdis.Single(c => c.Id == faltante.Id).RutaArchivo);
    }

    [Fact]
    public async Task LaRevisionRecuperaTemporalesBuenosYCuentaLoQueFaltaPorEmpresa()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" };
        db.Empresas.Add(empresa);
        db.SaveChanges();
        // The hash is taken over the UTF-8 bytes of the content, so a .tmp file holding the same
        // text matches its row.
        ArchivoAlmacen Archivo(string ruta, string contenido) => new()
        {
            EmpresaId = empresa.Id, RutaRelativa = ruta, Carpeta = "2025-03", Tipo = TipoArchivoAlmacen.OpinionSat,
            HuellaSha256 = ReglasPdfAlmacen.Huella(System.Text.Encoding.UTF8.GetBytes(contenido)),
        };
        // Three rows are registered, but only d.pdf is written in its final place.
        db.ArchivosAlmacen.AddRange(Archivo("pdf/a.pdf", "A"), Archivo("pdf/b.pdf", "B"), Archivo("pdf/d.pdf", "D"));
        // The path "xml/x.xml" is never written, so the XML counts as missing.
        db.Cfdis.Add(new CfdiDescargado
        {
            EmpresaId = empresa.Id, Uuid = "FFFFFFFF-0000-0000-0000-000000000001", TipoComprobante = "I",
            RfcEmisor = empresa.Rfc, RfcReceptor = "CLI010101AAA", RutaArchivo = "xml/x.xml",
        });
        db.SaveChanges();
        // El temporal de a.pdf es su única copia y su huella coincide: se recupera.
        Escribir("pdf/a.pdf.tmp-1", "A", viejo: true);
        // Temporales sin renglón, con otra huella o recientes.
        var huerfano = Escribir("pdf/c.pdf.tmp-1", "C", viejo: true);
        var ajeno = Escribir("pdf/b.pdf.tmp-1", "otro", viejo: true);
        // This temporary is written just now, so it is too recent to touch and must survive the
        // run.
        var reciente = Escribir("pdf/b.pdf.tmp-2", "B");
        Escribir("pdf/d.pdf", "D");

        // The job returns the total number of missing files.
        var faltantes = await new RevisionAlmacenJob(db, new AlmacenArchivosDisco(_raiz), TimeProvider.System).EjecutarAsync(default);

        // b.pdf y el XML.
        Assert.Equal(2, faltantes);
        // a.pdf now exists with the content of its old temporary file.
        Assert.Equal("A", File.ReadAllText(Path.Combine(_raiz, "pdf/a.pdf")));
        Assert.False(File.Exists(huerfano));
        Assert.False(File.Exists(ajeno));
        Assert.True(File.Exists(reciente));
        using var lectura = baseDePrueba.Crear();
        // The rows are projected to an anonymous type before AsEnumerable because EF Core does not
        // translate value tuples in queries. The per-company row holds 1 while the job's total is
        // 2.
        Assert.Equal((empresa.Id, 1), lectura.FaltantesAlmacenEmpresa.Select(f => new { f.EmpresaId, f.Faltantes }).AsEnumerable().Select(f => (f.EmpresaId, f.Faltantes)).Single());
        Assert.Equal(2, lectura.EstadosMigracionAlmacen.Single().FaltantesRevision);
    }

    [Fact]
    public async Task UnaTransaccionDesechadaSinConfirmarDevuelveElPdfAlSiguienteGuardado()
    {
        // A separate connection is opened instead of BaseDePrueba because the interceptor has to
        // be added to the context options.
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        var almacen = new AlmacenArchivosDisco(_raiz);
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(conexion)
            .AddInterceptors(new InterceptorPdfAlmacen(almacen, TimeProvider.System)).Options);
        db.Database.EnsureCreated();
        // The company is inserted through the navigation property in the same SaveChanges as the
        // opinion.
        var opinion = new OpinionCumplimiento { Empresa = new Empresa { Rfc = "EMP010101AAA", RazonSocial = "Empresa" }, Mes = 202503 };
        db.OpinionesCumplimiento.Add(opinion);
        db.SaveChanges();

        // La transacción se desecha sin confirmar: se revierte sin aviso al interceptor.
        await using (await db.Database.BeginTransactionAsync())
        {
            opinion.PdfPorGuardar = [1, 2, 3];
            await db.SaveChangesAsync();
        }
        // This save runs outside any transaction. The asserts below expect it to store the PDF:
        // one ArchivoAlmacen row, with the opinion's ArchivoId pointing to it.
        await db.SaveChangesAsync();

        // AsNoTracking reads what the database holds rather than the tracked entities.
        var archivo = await db.ArchivosAlmacen.AsNoTracking().SingleAsync();
        Assert.Equal(archivo.Id, await db.OpinionesCumplimiento.AsNoTracking().Select(o => o.ArchivoId).SingleAsync());
        // The bytes read back from disk through the stored relative path must equal the bytes that
        // were set.
        Assert.Equal([1, 2, 3], await almacen.LeerAsync(archivo.RutaRelativa, default));
    }
}
