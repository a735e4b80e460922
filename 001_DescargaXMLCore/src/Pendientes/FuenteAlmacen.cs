using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Faltantes de la revisión, XML por volver a descargar, fallas de vaciado, XML viejos conservados
/// y columnas viejas sin retirar del almacén de documentos: las mismas cifras que cuenta la tarjeta
/// de Configuración, leídas directo del estado.
///
/// Retiro de columnas viejas: no pide nada a nadie, pero sí es algo que se queda olvidado en
/// silencio. Si a las 24 horas de iniciado el retiro no ha terminado y las columnas siguen, se
/// avisa. Antes no: las cifras tienen un lapso y avisar con lecturas viejas confundiría.
/// </summary>
public sealed class FuenteAlmacen : IFuenteInstalacion
{
    public const string Clave = "Almacen";
    public const string Enlace = "/Configuracion#almacen";

    /// <summary>24 horas entre el inicio del retiro de columnas y el aviso, para que las cifras se asienten.</summary>
    public static readonly TimeSpan EsperaRetiro = TimeSpan.FromHours(24);

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
        [(TipoPendiente.AlmacenDocumentos, Clave)];

    /// <summary>
    /// The clock can be injected; without one, the system clock is used.
    /// </summary>
    public FuenteAlmacen(AppDbContext db, TimeProvider? reloj = null)
    {
        _db = db;
        _reloj = reloj ?? TimeProvider.System;
    }

    public async Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(DateOnly hoyMexico, CancellationToken ct)
    {
        // The migration state is a single row with Id 1.
        var faltantes = await _db.EstadosMigracionAlmacen.AsNoTracking()
            .Where(e => e.Id == 1)
            .Select(e => e.FaltantesRevision)
            .FirstOrDefaultAsync(ct);

        var xmlPorDescargar = await _db.FallasMigracionAlmacen.AsNoTracking()
            .CountAsync(f => f.TablaOrigen == MigracionAlmacenJob.TablaCfdis
                          || f.TablaOrigen == MigracionAlmacenJob.TablaRetenciones, ct);

        // "XmlViejo" no es una falla de vaciado: se cuenta aparte para no mezclarlos.
        var fallasVaciado = await _db.FallasVaciadoAlmacen.AsNoTracking()
            .CountAsync(f => f.TablaOrigen != VaciadoAlmacenJob.TablaXmlViejo, ct);

        var xmlViejos = await _db.FallasVaciadoAlmacen.AsNoTracking()
            .CountAsync(f => f.TablaOrigen == VaciadoAlmacenJob.TablaXmlViejo, ct);

        var atascadas = await ColumnasAtascadasAsync(ct);

        // All counts zero means no pending. Otherwise every count is folded into one pending.
        if (faltantes <= 0 && xmlPorDescargar <= 0 && fallasVaciado <= 0 && xmlViejos <= 0 && atascadas <= 0)
            return [];

        var partes = new List<string>();
        if (faltantes > 0)
            partes.Add(faltantes == 1 ? "1 archivo faltante" : $"{faltantes} archivos faltantes");
        if (xmlPorDescargar > 0)
            partes.Add(xmlPorDescargar == 1
                ? "1 XML por volver a descargar"
                : $"{xmlPorDescargar} XML por volver a descargar");
        if (fallasVaciado > 0)
            partes.Add(fallasVaciado == 1 ? "1 falla de vaciado" : $"{fallasVaciado} fallas de vaciado");
        if (atascadas > 0)
            partes.Add(atascadas == 1 ? "1 columna vieja sin retirar" : $"{atascadas} columnas viejas sin retirar");
        // Old XML is listed last even though it is counted before the stuck columns.
        if (xmlViejos > 0)
            partes.Add(xmlViejos == 1 ? "1 XML viejo conservado" : $"{xmlViejos} XML viejos conservados");

        // El siguiente paso depende de lo que realmente falta.
        var siguiente = faltantes > 0
            ? "PDF faltantes: descárgalos de nuevo desde Configuración > Almacén de documentos."
            : "Revisa la tarjeta en Configuración.";

        // For example, 2 missing files and 1 emptying failure give "Almacén de documentos: 2
        // archivos faltantes, 1 falla de vaciado. PDF faltantes: …".
        var descripcion = "Almacén de documentos: " + string.Join(", ", partes) + ". " + siguiente;

        // Always one pending under the fixed key, with severity Media whatever the counts.
        return
        [
            new PendienteInstalacionDetectado(
                TipoPendiente.AlmacenDocumentos,
                Clave,
                SeveridadPendiente.Media,
                descripcion,
                Enlace)
        ];
    }

    private async Task<int> ColumnasAtascadasAsync(CancellationToken ct)
    {
        // Holds the retirement start time, read only while it has not finished. It is null when it
        // never started, has already finished, or the row is missing.
        var terminada = await _db.EstadosMigracionAlmacen.AsNoTracking()
            .Where(e => e.Id == 1
                     && e.RetiroColumnasTerminadoUtc == null)
            .Select(e => e.RetiroColumnasIniciadoUtc)
            .FirstOrDefaultAsync(ct);

        // For example, a start at 10:00 checked at 09:00 the next day is 23 hours and gives 0.
        // From 10:00 on, the columns are counted.
        if (terminada is null || _reloj.GetUtcNow().UtcDateTime - terminada < EsperaRetiro)
            return 0;

        var quedan = 0;
        // One existence check per listed column.
        foreach (var columna in SqlRetiroColumnas.Columnas)
        {
            if (await ColumnasRetiro.ExisteAsync(_db, columna, ct))
                quedan++;
        }
        return quedan;
    }
}
