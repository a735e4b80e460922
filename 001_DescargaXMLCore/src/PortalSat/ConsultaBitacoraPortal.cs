/*
 * Returns one page of portal attempt records filtered by company, document type, outcome and a
 * date range taken in Mexico time. When no dates are given, the range defaults to the thirty days
 * ending today, where today comes from the attempts service clock. The requested companies first
 * go through the access object's restriction. After counting and paging, requester names are
 * fetched in one batch from the attempts service and joined into the rows in memory.
 */
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Consulta paginada de la bitácora <see cref="Dominio.IntentoPortalSat"/> alcanzable
/// con un mismo conjunto de filtros.
/// </summary>
public sealed class ConsultaBitacoraPortal
{
    /// <summary>
    /// Page N skips (N-1)*50 rows, so page 3 starts at row 100.
    /// </summary>
    public const int TamanoPagina = 50;
    /// <summary>
    /// The count includes both ends, so the start is the end minus 29 days.
    /// </summary>
    private const int DiasPorOmision = 30;

    private readonly AppDbContext _db;
    private readonly ServicioIntentosPortalSat _intentos;

    public ConsultaBitacoraPortal(AppDbContext db, ServicioIntentosPortalSat intentos)
    {
        _db = db;
        _intentos = intentos;
    }

    public async Task<PaginaBitacora> ConsultarAsync(AccesoEmpresas acceso, FiltrosBitacora filtros,
        int pagina, CancellationToken ct)
    {
        pagina = Math.Max(1, pagina);

        // El rango opera en hora México sobre IniciadoUtc ?? CreadoUtc:
        // la vista es del operador, así que se cuelga del día que él vio, no del UTC.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
        var hasta = filtros.Hasta ?? hoy;
        var desde = filtros.Desde ?? hasta.AddDays(-(DiasPorOmision - 1));
        // Reversed dates are swapped rather than rejected, and the swapped values are the ones the
        // page reports.
        if (desde > hasta) { (desde, hasta) = (hasta, desde); }

        var inicioUtc = HoraMexico.HaciaUtc(desde.ToDateTime(TimeOnly.MinValue));
        // The upper bound is exclusive midnight of the day after hasta, so the whole last day
        // counts: hasta = 10th gives times before the 11th at 00:00 Mexico time.
        var finUtc = HoraMexico.HaciaUtc(hasta.AddDays(1).ToDateTime(TimeOnly.MinValue));

        var empresas = await acceso.RestringirAsync(filtros.EmpresaIds, ct);

        var consulta = _db.IntentosPortalSat.AsNoTracking().AsQueryable();
        // An empty restricted list adds no company filter at all.
        if (empresas.Count > 0) { consulta = consulta.Where(i => empresas.Contains(i.EmpresaId)); }
        // Both sides are cast to int, so the match is by numeric value.
        if (filtros.Tipo is { } tipo) { consulta = consulta.Where(i => (int)i.TipoDocumento == (int)tipo); }
        consulta = filtros.Resultado switch
        {
            ResultadoIntentoPortal.Exitoso =>
                consulta.Where(i => i.Estado == EstadoIntentoPortalSat.Exitoso),
            ResultadoIntentoPortal.Fallido => consulta.Where(i => i.Estado == EstadoIntentoPortalSat.Fallido),
            ResultadoIntentoPortal.EnCurso => consulta.Where(i =>
                i.Estado == EstadoIntentoPortalSat.Pendiente || i.Estado == EstadoIntentoPortalSat.EnProceso),
            _ => consulta,
        };
        consulta = consulta.Where(i => (i.IniciadoUtc ?? i.CreadoUtc) >= inicioUtc
                                       && (i.IniciadoUtc ?? i.CreadoUtc) < finUtc);

        // The total is counted over every filtered row before paging.
        var total = await consulta.CountAsync(ct);
        // Ties on the timestamp are broken by Id, which keeps page boundaries stable.
        var bruto = await consulta
            .OrderByDescending(i => i.IniciadoUtc ?? i.CreadoUtc)
            .ThenByDescending(i => i.Id)
            .Skip((pagina - 1) * TamanoPagina)
            .Take(TamanoPagina)
            .Select(i => new
            {
                i.Id, i.EmpresaId, Empresa = i.Empresa.RazonSocial, i.TipoDocumento, i.Origen,
                i.Estado, Creado = i.CreadoUtc, i.IniciadoUtc, i.TerminadoUtc, i.PasoFallido, i.Mensaje,
                i.SolicitadoPorUsuarioId,
            })
            .ToListAsync(ct);

        // El solicitante: un solo lote con los usuarios de la página.
        var nombres = await _intentos.NombresUsuariosAsync(
            bruto.Where(f => f.SolicitadoPorUsuarioId.HasValue)
                 .Select(f => f.SolicitadoPorUsuarioId!.Value), ct);

        // A row gets a null requester name when it has no requester or when its user id is missing
        // from the fetched names.
        var filas = bruto.Select(f => new FilaBitacora(
            f.Id, f.EmpresaId, f.Empresa, f.TipoDocumento, f.Origen,
            f.SolicitadoPorUsuarioId is { } id && nombres.TryGetValue(id, out var nombre) ? nombre : null,
            f.Estado, f.IniciadoUtc ?? f.Creado, f.IniciadoUtc, f.TerminadoUtc, f.PasoFallido, f.Mensaje))
            .ToList();

        // The page number returned is the clamped one, at least 1.
        return new PaginaBitacora(filas, pagina, total, desde, hasta);
    }
}
