/*
 * Tests manual backups: the job that writes the database backup and an optional zip of the file
 * store, retention cleanup, file lookup by kind, and deletion rules. Each test gets its own
 * temporary backup and store folders, which Dispose removes. A fake executor writes the .bak or
 * throws a given error, while the SQLite test uses the real SQLite executor and opens the copy it
 * produces.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Respaldos;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Tests.Core;

public sealed class RespaldosTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets fresh folders and no files are
    /// shared.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("respaldos-").FullName;
    private readonly string _almacen = Directory.CreateTempSubdirectory("almacen-").FullName;

    public void Dispose()
    {
        Directory.Delete(_carpeta, true);
        Directory.Delete(_almacen, true);
    }

    /// <summary>Hace de SQL Server: escribe el .bak o falla.</summary>
    private sealed class EjecutorFalso(string? error = null) : IEjecutorRespaldoSql
    {
        public Task RespaldarAsync(string rutaBak, CancellationToken ct)
        {
            // Given an error message, it throws before writing anything, so a failed run leaves no
            // .bak.
            if (error is not null) throw new InvalidOperationException(error);
            File.WriteAllText(rutaBak, "respaldo");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Writes a small file for a finished backup so that cleanup has a real file to delete.
    /// </summary>
    private RespaldoManual Hecho(string nombre, bool exento = false)
    {
        File.WriteAllText(Path.Combine(_carpeta, nombre), "viejo");
        return new RespaldoManual { SolicitadoPor = "admin", Estado = EstadoRespaldo.Hecho, ArchivoBase = nombre, ExentoDeLimpieza = exento };
    }

    [Fact]
    public async Task ElRespaldoGuardaBaseYAlmacenYDejaSoloLosUltimosQueSeRetienen()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        File.WriteAllText(Path.Combine(_almacen, "a.xml"), "<cfdi/>");
        // Three finished backups exist before the new one. Uno and dos count toward retention,
        // while exento is never cleaned.
        db.RespaldosManuales.AddRange(Hecho("uno.bak"), Hecho("exento.bak", exento: true), Hecho("dos.bak"));
        var pedido = new RespaldoManual { SolicitadoPor = "admin", Estado = EstadoRespaldo.Pendiente, IncluyeAlmacen = true };
        db.RespaldosManuales.Add(pedido);
        db.SaveChanges();

        // Retener = 2 keeps the two newest non-exempt backups, the new one and dos, so uno is
        // deleted.
        var opciones = Options.Create(new OpcionesRespaldos { Carpeta = _carpeta, Retener = 2 });
        await new RespaldoManualJob(db, new EjecutorFalso(), opciones, new AlmacenArchivosDisco(_almacen), TimeProvider.System)
            .EjecutarAsync(pedido.Id, default);

        using var lectura = baseDePrueba.Crear();
        var hecho = await lectura.RespaldosManuales.SingleAsync(r => r.Id == pedido.Id);
        Assert.Equal(EstadoRespaldo.Hecho, hecho.Estado);
        Assert.True(File.Exists(Path.Combine(_carpeta, hecho.ArchivoBase!)));
        Assert.True(hecho.TamanoAlmacen > 0);
        Assert.EndsWith("-almacen.zip", hecho.ArchivoAlmacen);
        // The remaining records follow id order, and uno's record is gone along with its file.
        Assert.Equal(["exento.bak", "dos.bak", hecho.ArchivoBase], await lectura.RespaldosManuales.OrderBy(r => r.Id).Select(r => r.ArchivoBase).ToListAsync());
        Assert.False(File.Exists(Path.Combine(_carpeta, "uno.bak")));
        Assert.True(File.Exists(Path.Combine(_carpeta, "exento.bak")));

        // El archivo se entrega por su nombre suelto; uno con ruta no sale de la carpeta.
        var servicio = new ServicioRespaldos(lectura, opciones, null!, null!, new AlmacenArchivosDisco(_almacen), TimeProvider.System);
        // Kind base maps to the backup file inside the configured folder.
        Assert.Equal(Path.Combine(_carpeta, hecho.ArchivoBase!), await servicio.RutaArchivoAsync(hecho.Id, "base"));
        // Any other kind gives null.
        Assert.Null(await servicio.RutaArchivoAsync(hecho.Id, "otro"));
        lectura.RespaldosManuales.Single(r => r.ArchivoBase == "dos.bak").ArchivoBase = "../dos.bak";
        lectura.SaveChanges();
        Assert.Null(await servicio.RutaArchivoAsync(lectura.RespaldosManuales.Single(r => r.ArchivoBase == "../dos.bak").Id, "base"));
    }

    [Fact]
    public async Task ConSqliteElRespaldoEsUnaCopiaDeLaBaseQueSeAbre()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var pedido = new RespaldoManual { SolicitadoPor = "admin", Estado = EstadoRespaldo.Pendiente };
        db.RespaldosManuales.Add(pedido);
        db.SaveChanges();

        // The SQLite executor copies the open database into the backup folder.
        await new RespaldoManualJob(db, new EjecutorRespaldoSqlite(db), Options.Create(new OpcionesRespaldos { Carpeta = _carpeta }),
            new AlmacenArchivosDisco(_almacen), TimeProvider.System).EjecutarAsync(pedido.Id, default);

        var hecho = await db.RespaldosManuales.AsNoTracking().SingleAsync(r => r.Id == pedido.Id);
        Assert.Equal(EstadoRespaldo.Hecho, hecho.Estado);
        using var copia = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_carpeta, hecho.ArchivoBase!)};Pooling=False").Options);
        // Reading the request's own row back from the copy shows that it holds data saved before
        // the backup.
        Assert.Equal("admin", copia.RespaldosManuales.Single(r => r.Id == pedido.Id).SolicitadoPor);
    }

    [Fact]
    public async Task UnRespaldoFallidoQuedaAnotadoSinArchivosYNoSeBorraUnoEnCurso()
    {
        using var baseDePrueba = new BaseDePrueba();
        using var db = baseDePrueba.Crear();
        var pedido = new RespaldoManual { SolicitadoPor = "admin", Estado = EstadoRespaldo.Pendiente };
        var enCurso = new RespaldoManual { SolicitadoPor = "admin", Estado = EstadoRespaldo.EnCurso };
        db.RespaldosManuales.AddRange(pedido, enCurso);
        db.SaveChanges();
        var opciones = Options.Create(new OpcionesRespaldos { Carpeta = _carpeta });

        await new RespaldoManualJob(db, new EjecutorFalso("Sin espacio en disco."), opciones, new AlmacenArchivosDisco(_almacen), TimeProvider.System)
            .EjecutarAsync(pedido.Id, default);

        using var lectura = baseDePrueba.Crear();
        var fallido = await lectura.RespaldosManuales.SingleAsync(r => r.Id == pedido.Id);
        // The error text is kept and no file name is recorded.
        Assert.Equal((EstadoRespaldo.Fallo, "Sin espacio en disco.", (string?)null), (fallido.Estado, fallido.Error!, fallido.ArchivoBase));
        // Nothing is left in the backup folder.
        Assert.Empty(Directory.GetFiles(_carpeta));

        var servicio = new ServicioRespaldos(lectura, opciones, null!, null!, new AlmacenArchivosDisco(_almacen), TimeProvider.System);
        // Deleting a backup that is still in progress throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.BorrarAsync(enCurso.Id, default));
        // A failed backup can be deleted once; a second delete finds nothing and returns false.
        Assert.True(await servicio.BorrarAsync(fallido.Id, default));
        Assert.False(await servicio.BorrarAsync(fallido.Id, default));
    }
}
