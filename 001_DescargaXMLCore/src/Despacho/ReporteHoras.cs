/*
 * Builds an hours report for a set of companies. One filtered query loads the logged-hour rows
 * with their pending item and company fields, and a second query looks up each logger's current
 * team name. In memory, the rows then become a sorted detail list and three total lists: per
 * company, per user and per pending type. The result bundles the filter, the grand total, the
 * totals and the detail.
 */
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
namespace DescargaXML.Core.Despacho;

public sealed class ReporteHoras
{
    private readonly AppDbContext _db;
    public ReporteHoras(AppDbContext db) { _db = db; }

    public async Task<ResultadoHoras> CalcularAsync(
        IReadOnlyList<int> empresaIds, FiltroHoras filtro, CancellationToken ct)
    {
        var ids = empresaIds.ToList();
        // Both date bounds are inclusive, so a row dated exactly at Hasta is counted.
        var q = _db.HorasPendiente.AsNoTracking()
            // tabla hija: su propiedad de navegación al cliente se llama Pendiente
            .Where(h => h.Fecha >= filtro.Desde
                     && h.Fecha <= filtro.Hasta
                     && ids.Contains(h.Pendiente.EmpresaId));

        // “Usuario”: solo quien capturaba.
        if (filtro.UsuarioId is { } usuarioId)
            q = q.Where(h => h.UsuarioId == usuarioId);

        // ── Filtro por EQUIPO: las horas de quien integra ese equipo ─────────
        // ── (subconsulta IN sobre Usuario.EquipoId; un solo round-trip) ─────
        if (filtro.EquipoId is { } equipoId)
        {
            // This query is not run here; it is composed into the outer Where as a subquery.
            var miembros = _db.Usuarios
                .Where(u => u.EquipoId == equipoId)
                .Select(u => u.Id);
            q = q.Where(h => miembros.Contains(h.UsuarioId));
        }

        var filas = await q
            .Select(h => new
            {
                h.Fecha,
                h.Horas,
                h.Nota,
                h.NombreUsuario,
                h.UsuarioId,
                h.Id,
                Tipo = (TipoPendiente)h.Pendiente.Tipo,
                Titulo = h.Pendiente.Titulo,
                Motivo = h.Pendiente.Motivo,
                Rfc = h.Pendiente.Empresa.Rfc,
                RazonSocial = h.Pendiente.Empresa.RazonSocial
            })
            .ToListAsync(ct);

        // ── Equipo actual de cada capturista, en un solo round-trip ──────────
        var usuarioIds = filas.Select(f => f.UsuarioId).Distinct().ToList();
        // Users without a team are left out, so their lookup misses and their team shows as null
        // in both the detail and the user totals.
        var equipos = await _db.Usuarios
            .AsNoTracking()
            .Where(u => usuarioIds.Contains(u.Id) && u.Equipo != null)
            .Select(u => new { u.Id, NombreEquipo = u.Equipo!.Nombre })
            .ToDictionaryAsync(u => u.Id, u => u.NombreEquipo, ct);

        // Newest first, ties broken by company name and then by descending Id; the label falls
        // back to Motivo when Titulo is null.
        var detalle = filas
            .OrderByDescending(f => f.Fecha).ThenBy(f => f.RazonSocial).ThenByDescending(f => f.Id)
            .Select(f => new DetalleHora(
                f.Fecha,
                f.Rfc,
                f.RazonSocial,
                f.Titulo ?? f.Motivo,
                NombresPendiente.Tipo(f.Tipo),
                f.NombreUsuario,
                f.Horas,
                f.Nota,
                equipos.TryGetValue(f.UsuarioId, out var nombreEquipo) ? nombreEquipo : null))
            .ToList();

        // The user key includes the user id, so two users with the same name stay separate; the
        // company key carries the RFC as its extra value.
        return new ResultadoHoras(
            filtro,
            filas.Sum(f => f.Horas),
            Totales(filas, f => (f.RazonSocial, f.Rfc, (int?)null), h => h.Horas),
            Totales(filas, f => (f.NombreUsuario, equipos.TryGetValue(f.UsuarioId, out var eq) ? eq : null, (int?)f.UsuarioId), h => h.Horas),
            Totales(filas, f => (NombresPendiente.Tipo(f.Tipo), (string?)null, (int?)null), h => h.Horas),
            detalle);
    }

    // Pasamos filas crudas y el lector de horas: la agrupación se decide
    // en C# (memoria), no en el provider.
    internal static IReadOnlyList<TotalHoras> Totales<T>(
        IEnumerable<T> filas, Func<T, (string Nombre, string? Extra, int? Id)> llave, Func<T, decimal> horas)
    {
        // Tuple keys compare by value; each group sums its hours and counts its rows, and empty
        // input yields an empty list.
        return filas
            .GroupBy(llave)
            .Select(g => new TotalHoras(g.Key.Nombre, g.Key.Extra, g.Sum(horas), g.Count()))
            .OrderByDescending(t => t.Horas).ThenBy(t => t.Nombre)
            .ToList();
    }
}
