using System.Linq.Expressions;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

public sealed partial class MigracionAlmacenJob
{
    /// <summary>
    /// Pasa los XML de CFDI y retenciones de las rutas viejas a las de documentos/, en vueltas de hasta
    /// <see cref="TandaXml"/> por tabla y durante <see cref="TiempoMaximoCorrida"/> como mucho. Si corta
    /// con XML sin intentar, encola la siguiente corrida; las fallas se reintentan en la primera vuelta.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task<ResumenMigracion> EjecutarAsync(CancellationToken ct)
    {
        var c = new Corrida();
        var inicio = _reloj.GetUtcNow();
        var vueltas = 0;
        while (true)
        {
            var antes = c.Intentos;
            await UnaVueltaAsync(c, vueltas == 0, ct);
            vueltas++;
            if (c.Intentos == antes || _reloj.GetUtcNow() - inicio >= TiempoMaximoCorrida)
                break;
            _db.ChangeTracker.Clear();
        }

        var terminada = !await HayXmlPendientesAsync(ct);
        await GuardarEstadoAsync(c, terminada, ct);
        if (!terminada && await XmlSinIntentarAsync(ct))
            _jobs.Enqueue<MigracionAlmacenJob>(j => j.EjecutarAsync(CancellationToken.None));
        return new ResumenMigracion(c.Xml, c.Fallidos, terminada, vueltas);
    }

    // Primero los pendientes nuevos a partir del último Id, sin los que ya tienen falla; en la primera
    // vuelta, después, las fallas más antiguas.
    private async Task RecorrerAsync<T>(string tabla, IQueryable<T> pendientes, int tanda, Func<int, Task> migrar,
        Corrida c, bool reintentar, CancellationToken ct) where T : class
    {
        var ids = pendientes.Select(x => EF.Property<int>(x, "Id"))
            .Where(id => !_db.FallasMigracionAlmacen.Any(f => f.TablaOrigen == tabla && f.IdOrigen == id));
        var intentados = new HashSet<int>();
        var ultimo = c.Cursores.GetValueOrDefault(tabla);
        while (intentados.Count < tanda)
        {
            var lote = await ids.Where(id => id > ultimo).OrderBy(id => id)
                .Take(tanda - intentados.Count).ToListAsync(ct);
            if (lote.Count == 0) break;
            foreach (var id in lote)
            {
                ultimo = c.Cursores[tabla] = id;
                intentados.Add(id);
                await migrar(id);
            }
        }
        c.Intentos += intentados.Count;
        if (!reintentar) return;

        var conFalla = await _db.FallasMigracionAlmacen.AsNoTracking().Where(f => f.TablaOrigen == tabla)
            .OrderBy(f => f.IntentoUtc).Select(f => f.IdOrigen).ToListAsync(ct);
        foreach (var id in conFalla.Where(id => !intentados.Contains(id)).Take(MaximoReintentos).ToList())
            await migrar(id);
    }

    /// <summary>
    /// Mueve el XML de un registro a su ruta nueva y la guarda en el registro. Si una corrida anterior ya
    /// lo movió sin guardar, sólo se guarda la ruta. Un registro que ya no está pendiente suelta su falla.
    /// </summary>
    private async Task MigrarXmlAsync<T>(Corrida c, string tabla, IQueryable<T> pendientes, int id,
        Expression<Func<T, string?>> ruta, Func<T, Task<string>> rutaNueva, CancellationToken ct) where T : class
    {
        _db.ChangeTracker.Clear();
        try
        {
            var registro = await pendientes.FirstOrDefaultAsync(x => EF.Property<int>(x, "Id") == id, ct);
            if (registro is null)
            {
                await QuitarFallaAsync(tabla, id, ct);
                return;
            }

            var origen = ruta.Compile()(registro)!;
            var destino = await rutaNueva(registro);
            if (await _almacen.ExisteAsync(origen, ct))
            {
                if (!await _almacen.MoverSinReemplazarAsync(origen, destino, ct))
                {
                    // El destino ya está ocupado: sólo se toma si es el mismo XML.
                    var enOrigen = await _almacen.LeerAsync(origen, ct);
                    var enDestino = await _almacen.LeerAsync(destino, ct);
                    if (!enOrigen.AsSpan().SequenceEqual(enDestino))
                    {
                        await RegistrarFallaAsync(c, tabla, id, $"ya hay otro archivo en {destino}", ct);
                        return;
                    }
                    await BorrarSeguroAsync(origen, ct);
                }
            }
            else if (!await _almacen.ExisteAsync(destino, ct))
            {
                await RegistrarFallaAsync(c, tabla, id, $"no está el XML {origen} en el almacén", ct);
                return;
            }

            _db.Entry(registro).Property(ruta).CurrentValue = destino;
            await _db.SaveChangesAsync(ct);
            c.Xml++;
            await QuitarFallaAsync(tabla, id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _db.ChangeTracker.Clear();
            await RegistrarFallaAsync(c, tabla, id, ex.Message, ct);
        }
        finally
        {
            _db.ChangeTracker.Clear();
        }
    }

    // Quita las fallas de la tabla cuyo registro ya no está pendiente.
    private async Task LimpiarFallasObsoletasAsync<T>(string tabla, IQueryable<T> pendientes, CancellationToken ct)
        where T : class
    {
        var fallas = await _db.FallasMigracionAlmacen.Where(f => f.TablaOrigen == tabla).ToListAsync(ct);
        if (fallas.Count == 0) return;
        var ids = fallas.Select(f => f.IdOrigen).ToList();
        var vigentes = (await pendientes.Select(x => EF.Property<int>(x, "Id"))
            .Where(id => ids.Contains(id)).ToListAsync(ct)).ToHashSet();
        var obsoletas = fallas.Where(f => !vigentes.Contains(f.IdOrigen)).ToList();
        if (obsoletas.Count == 0) return;
        _db.FallasMigracionAlmacen.RemoveRange(obsoletas);
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();
    }
}
