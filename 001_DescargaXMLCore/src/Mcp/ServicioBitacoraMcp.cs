using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Escritura, purga y consulta de la bitácora MCP en el tenant. Ninguna consulta devuelve
/// el contenido de un XML, de un PDF ni de una solicitud de descarga.
/// </summary>
public sealed class ServicioBitacoraMcp
{
    /// <summary>Las consultas paginan de 50 en 50.</summary>
    public const int TamanoPagina = 50;

    /// <summary>
    /// Literal de la herramienta del renglón sintético que registra una invocación
    /// rechazada por la puerta de plataforma.
    /// </summary>
    public const string HerramientaPuertaPlataforma = "puerta:plataforma";

    /// <summary>Meses que se conserva el historial de la bitácora antes de purgarlo.</summary>
    public const int MesesRetencion = 12;

    /// <summary>Largo máximo de una herramienta registrada en la bitácora.</summary>
    public const int LongitudMaximaHerramienta = 80;

    /// <summary>Días por omisión del rango de Monitoreo cuando llega vacío.</summary>
    public const int DiasPorOmision = 7;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    /// <summary>
    /// Construye el servicio sobre el contexto del tenant y el reloj UTC.
    /// </summary>
    public ServicioBitacoraMcp(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>
    /// Escribe un renglón de la invocación. La herramienta se recorta a 80 caracteres si
    /// los excede.
    /// </summary>
    public async Task RegistrarAsync(RegistroBitacoraMcp registro, CancellationToken ct)
    {
        if (registro.Herramienta.Length > LongitudMaximaHerramienta)
        {
            // This trims the caller's own object before it is saved.
            registro.Herramienta = registro.Herramienta[..LongitudMaximaHerramienta];
        }

        _db.BitacoraMcp.Add(registro);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Purga en bloque los renglones de más de 12 meses y devuelve cuántos se borraron.
    /// </summary>
    public async Task<int> LimpiarAsync(CancellationToken ct)
    {
        // Calendar months in UTC; a row stamped exactly at the cutoff is kept because the
        // comparison is strict.
        var corte = _reloj.GetUtcNow().UtcDateTime.AddMonths(-MesesRetencion);

        // This runs as a single delete in the database, so no SaveChanges is needed and tracked
        // entities are not updated.
        return await _db.BitacoraMcp
            .Where(b => b.FechaUtc < corte)
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Página de la consulta de la bitácora MCP: el rango se interpreta en hora de México
    /// con ambos extremos inclusivos (se ordenan si llegan invertidos), los filtros se
    /// aplican cuando llegan, los renglones se leen sin seguimiento de cambios y se paginan
    /// de 50 en 50 pidiendo 51 renglones, sin calcular un total de renglones.
    /// </summary>
    public async Task<PaginaBitacoraMcp> ConsultarAsync(FiltroBitacoraMcp filtro, CancellationToken ct)
    {
        var (desde, hasta) = filtro.Desde <= filtro.Hasta
            ? (filtro.Desde, filtro.Hasta)
            : (filtro.Hasta, filtro.Desde);

        var inicioUtc = HoraMexico.HaciaUtc(desde.ToDateTime(TimeOnly.MinValue));
        // The end bound is midnight after the last day and exclusive, so a one-day range covers
        // that whole day in Mexico time, up to but not including the next midnight.
        var finUtc = HoraMexico.HaciaUtc(hasta.AddDays(1).ToDateTime(TimeOnly.MinValue));

        var consulta = _db.BitacoraMcp
            .AsNoTracking()
            .Where(b => b.FechaUtc >= inicioUtc && b.FechaUtc < finUtc);

        // A null, empty or unrecognised outcome leaves the query unfiltered instead of failing.
        if (Enum.TryParse<ResultadoMcp>(filtro.Resultado, out var resultado))
        {
            consulta = consulta.Where(b => b.Resultado == resultado);
        }

        if (filtro.Plataforma is { } plataforma)
        {
            consulta = plataforma == Plataforma.Claude
                // Los renglones sin plataforma se cuentan aquí, salvo los de la entrada y
                // los sintéticos de la puerta de plataforma.
                ? consulta.Where(b => b.Plataforma == Plataforma.Claude
                    || (b.Plataforma == null
                        && (int)b.Entrada != 1
                        && b.Herramienta != HerramientaPuertaPlataforma))
                : consulta.Where(b => b.Plataforma == plataforma);
        }

        var usuario = filtro.Usuario?.Trim();

        if (!string.IsNullOrEmpty(usuario))
        {
            // The search text is capped at 100 characters.
            var buscado = usuario.Length > 100 ? usuario[..100] : usuario;

            consulta = consulta.Where(b =>
                b.NombreUsuario != null && b.NombreUsuario.Contains(buscado));
        }

        // Page zero or negative is treated as page 1; page 3 skips 100 rows.
        var pagina = Math.Max(1, filtro.Pagina);

        var lote = await consulta
            .OrderByDescending(b => b.FechaUtc)
            .ThenByDescending(b => b.Id)
            .Skip((pagina - 1) * TamanoPagina)
            .Take(TamanoPagina + 1)
            .ToListAsync(ct);

        var haySiguiente = lote.Count > TamanoPagina;

        return new PaginaBitacoraMcp(
            lote
                .Take(TamanoPagina)
                .ToList(),
            pagina,
            HayAnterior: pagina > 1,
            haySiguiente);
    }
}
