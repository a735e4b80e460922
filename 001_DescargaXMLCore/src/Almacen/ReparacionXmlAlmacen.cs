using System.Data;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

public sealed record FilaTipoAlmacen(
    TipoArchivoAlmacen Tipo, int EnDisco, int BorradosPorPlazo, long Bytes);

/// <summary>
/// La regla de reposición de rutas de la migración de archivos al almacen, en una sola fuente.
/// </summary>
public static class ReparacionXmlAlmacen
{
    /// <summary>
    /// Reponer la ruta perdida de una fila: guarda el archivo en la ruta si aún no está ahí,
    /// asigna la ruta y quita las fallas de migración anotadas para esa fila.
    /// <c>false</c> si nada hay que reponer (el almacen del servicio no escribe, o la ruta
    /// actual ya existe).
    /// </summary>
    public static async Task<bool> ReponerAsync(
        AppDbContext db, IAlmacenArchivos almacen, string tabla, int id, string? rutaActual,
        string ruta, byte[] contenido, Action<string> asignarRuta, CancellationToken ct)
    {
        if (almacen is not IAlmacenArchivosEscritura escritura)
            return false;
        // A current path that still exists wins. A null or empty path counts as lost.
        if (!string.IsNullOrEmpty(rutaActual) && await escritura.ExisteAsync(rutaActual, ct))
            return false;
        // Skips writing when the target already holds a file, so running this again doesn't
        // rewrite it.
        if (!await escritura.ExisteAsync(ruta, ct))
            await escritura.GuardarAsync(ruta, contenido, ct);
        // The path and the removals are only tracked here. The caller's save persists them.
        asignarRuta(ruta);
        // Failures are matched by table and id. Ids of zero or below skip the lookup.
        if (id > 0)
        {
            var fallas = await db.FallasMigracionAlmacen
                .Where(f => f.TablaOrigen == tabla && f.IdOrigen == id)
                .ToListAsync(ct);
            db.FallasMigracionAlmacen.RemoveRange(fallas);
        }
        return true;
    }
}
