using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

/// <summary>
/// El filtro de la consulta de la bitácora de seguridad: el rango de fechas en días de la hora de
/// México, el resultado, el texto buscado y la página.
/// </summary>
public sealed record FiltroBitacoraSeguridad(
    DateOnly Desde,
    DateOnly Hasta,
    ResultadoBitacora Resultado = ResultadoBitacora.Todos,
    string? Texto = null,
    int Pagina = 1);

/// <summary>
/// Un registro de la bitácora: el momento en UTC, si tuvo éxito y el mensaje como se escribió. La
/// acción se toma del inicio del mensaje; el bloqueo solo se marca en un evento fallido cuya acción
/// habla de bloqueo.
/// </summary>
public sealed record RegistroBitacoraSeguridad(DateTime FechaUtc, bool Exito, string Mensaje)
{
    // El mensaje lleva la acción y, tras este separador, el nombre del usuario. Si no está, la
    // acción termina en el primer punto y coma; sin ninguno, es el mensaje entero.
    private const string SeparadorUsuario = "; usuario '";

    public string Accion
    {
        get
        {
            // Ordinal search. Example: "Cuenta bloqueada; usuario 'x'" gives "Cuenta bloqueada".
            // "Error; detalle" cuts at the first semicolon and gives "Error".
            var corte = Mensaje.IndexOf(SeparadorUsuario, StringComparison.Ordinal);
            if (corte < 0)
                corte = Mensaje.IndexOf(';');
            return corte >= 0 ? Mensaje[..corte] : Mensaje;
        }
    }

    /// <summary>
    /// The stem matches both "bloqueado" and "bloqueada". A successful event is never a lock,
    /// whatever its text says.
    /// </summary>
    public bool EsBloqueo
        => !Exito && Accion.Contains("bloquead", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// La consulta de la bitácora de seguridad: lee los eventos de tipo seguridad de <c>LogEvento</c>
/// sin seguimiento y no escribe nada.
/// </summary>
public sealed class ConsultaBitacoraSeguridad
{
    /// <summary>Los eventos por página.</summary>
    public const int TamanoPagina = 50;

    /// <summary>Los días del rango por omisión.</summary>
    public const int DiasPorOmision = 7;

    /// <summary>El largo máximo del texto de búsqueda.</summary>
    public const int LongitudMaximaTexto = 100;

    public ConsultaBitacoraSeguridad(AppDbContext db)
    {
        _db = db;
    }

    private readonly AppDbContext _db;

    /// <summary>
    /// El filtro por omisión: los últimos <see cref="DiasPorOmision"/> días, contando hoy según la
    /// hora de México, sin texto, con todos los resultados y en la página 1.
    /// </summary>
    public static FiltroBitacoraSeguridad FiltroPorOmision(DateTime ahoraUtc)
    {
        var hasta = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahoraUtc));
        // Today counts as one of the days, so the range starts six days back: seven days
        // inclusive.
        return new FiltroBitacoraSeguridad(hasta.AddDays(-(DiasPorOmision - 1)), hasta);
    }

    /// <summary>
    /// La página del filtro: el rango de días (en cualquier orden) se pasa a UTC con el día "hasta"
    /// incluido, el texto se recorta a <see cref="LongitudMaximaTexto"/> y se busca sin distinguir
    /// mayúsculas. El más nuevo va primero y, con el mismo momento, el de Id mayor; se leen una fila
    /// de más para saber si hay página siguiente.
    /// </summary>
    public async Task<PaginaBitacoraSeguridad> ConsultarAsync(FiltroBitacoraSeguridad filtro, CancellationToken ct)
    {
        // Swapping the bounds lets a reversed range return the same rows instead of an empty
        // window.
        var desde = filtro.Desde <= filtro.Hasta ? filtro.Desde : filtro.Hasta;
        var hasta = filtro.Desde <= filtro.Hasta ? filtro.Hasta : filtro.Desde;

        // Local midnights are converted to UTC. Example at UTC−6: a single day runs from 06:00 UTC
        // to 06:00 UTC the next day, with the end exclusive.
        var inicioUtc = HoraMexico.HaciaUtc(desde.ToDateTime(TimeOnly.MinValue));
        // Inclusivo el día "hasta": todo lo que ocurre ese día a la hora de México.
        var finUtc = HoraMexico.HaciaUtc(hasta.AddDays(1).ToDateTime(TimeOnly.MinValue));

        var consulta = _db.Logs.AsNoTracking()
            .Where(l => l.Tipo == TipoEvento.Seguridad
                        && l.TimestampUtc >= inicioUtc && l.TimestampUtc < finUtc);

        consulta = filtro.Resultado switch
        {
            ResultadoBitacora.Correctos => consulta.Where(l => l.Exito),
            ResultadoBitacora.Fallos => consulta.Where(l => !l.Exito),
            _ => consulta,
        };

        var texto = filtro.Texto?.Trim();
        if (!string.IsNullOrEmpty(texto))
        {
            if (texto.Length > LongitudMaximaTexto)
                texto = texto[..LongitudMaximaTexto];
            // Both sides are lowercased, so the match ignores case. Trimming happens before the
            // length cut, so surrounding spaces don't use up the 100 characters.
            var buscado = texto.ToLowerInvariant();
            consulta = consulta.Where(l => l.Mensaje.ToLower().Contains(buscado));
        }

        // Pages below 1 become 1. A page past the end returns no rows, but HayAnterior is still
        // true.
        var pagina = Math.Max(1, filtro.Pagina);

        // 51 filas por página, las 50 y la de ver.
        var filas = await consulta
            .OrderByDescending(l => l.TimestampUtc).ThenByDescending(l => l.Id)
            .Skip((pagina - 1) * TamanoPagina)
            .Take(TamanoPagina + 1)
            .Select(l => new RegistroBitacoraSeguridad(l.TimestampUtc, l.Exito, l.Mensaje))
            .ToListAsync(ct);

        // The extra row only signals the next page and is never returned. Example: page 3 skips
        // 100 rows. If 51 come back, 50 are shown and HaySiguiente is true.
        var haySiguiente = filas.Count > TamanoPagina;

        return new PaginaBitacoraSeguridad(filas.Take(TamanoPagina).ToList(), pagina, pagina > 1, haySiguiente);
    }
}

/// <summary>Una página de la bitácora: sus eventos, su número y si hay página anterior o siguiente.</summary>
public sealed record PaginaBitacoraSeguridad(
    IReadOnlyList<RegistroBitacoraSeguridad> Registros,
    int Pagina,
    bool HayAnterior,
    bool HaySiguiente);
