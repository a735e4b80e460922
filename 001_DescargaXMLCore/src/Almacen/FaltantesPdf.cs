using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>Cuenta los PDF vigentes de una empresa que ya no están en el almacén y guarda ese conteo.</summary>
public sealed class FaltantesPdf(AppDbContext db, IAlmacenArchivosEscritura almacen, TimeProvider reloj)
{
    /// <summary>Archivos de la empresa no borrados por plazo ni marcados como no disponibles cuyo archivo falta.</summary>
    public async Task<int> ContarFaltantesPdfAsync(int empresaId, CancellationToken ct)
    {
        var rutas = await db.ArchivosAlmacen.AsNoTracking()
            .Where(a => a.EmpresaId == empresaId && a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
            .Select(a => a.RutaRelativa)
            .ToListAsync(ct);
        var faltantes = 0;
        foreach (var ruta in rutas)
            if (!await almacen.ExisteAsync(ruta, ct))
                faltantes++;
        return faltantes;
    }

    /// <summary>Deja el conteo de la empresa; con cero faltantes la empresa no lleva renglón.</summary>
    public async Task GuardarConteoAsync(int empresaId, int faltantes, CancellationToken ct)
    {
        var filas = await db.FaltantesAlmacenEmpresa.Where(f => f.EmpresaId == empresaId).ToListAsync(ct);
        if (faltantes == 0)
        {
            db.FaltantesAlmacenEmpresa.RemoveRange(filas);
        }
        else
        {
            var fila = filas.FirstOrDefault();
            if (fila is null)
            {
                fila = new FaltanteAlmacenEmpresa { EmpresaId = empresaId };
                db.FaltantesAlmacenEmpresa.Add(fila);
            }
            db.FaltantesAlmacenEmpresa.RemoveRange(filas.Skip(1));
            fila.Faltantes = faltantes;
            fila.RevisadoUtc = reloj.GetUtcNow().UtcDateTime;
        }
        await db.SaveChangesAsync(ct);
    }
}
