/*
 * Builds one user's notice digest from open pending items. It loads the user, then resolves their
 * role and team. Every open, non-postponed item of an active company is read into a flat Fila
 * projection and split into the user's own overdue, due-today, next-seven-days and new sections,
 * plus grouped sections for a supervisor's team and an administrator's unassigned items. Sections
 * are sorted by Ordenar and cut to Tope rows while keeping their full totals. All queries use
 * AsNoTracking on the shared context, so nothing is written back.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Avisos;

/// <summary>Arma el resumen de avisos por usuario.</summary>
public sealed class ArmadorResumenAvisos
{
    private readonly AppDbContext db;

    /// <summary>Corte de renglones por sección; el total conserva el conteo completo.</summary>
    public const int Tope = 50;

    /// <summary>Por cliente en el impacto al responsable.</summary>
    public const int PorClienteSinResponsable = 3;

    public ArmadorResumenAvisos(AppDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// Orders rows by highest severity enum value first, then earliest due date with undated rows
    /// last (MaxValue), then company name ignoring case, then id as a final tiebreak.
    /// </summary>
    private static IEnumerable<RenglonAviso> Ordenar(IEnumerable<RenglonAviso> r) =>
        r.OrderByDescending(x => x.Severidad)
            .ThenBy(x => x.Vencimiento ?? DateOnly.MaxValue)
            .ThenBy(x => x.RazonSocial, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.PendienteId);

    private static SeccionAviso Plana(string clave, string titulo, IEnumerable<RenglonAviso> r)
    {
        var toda = Ordenar(r).ToList();
        // The total is counted before the cut, so 80 rows give a total of 80 with 50 listed rows
        // and no groups.
        return new SeccionAviso(clave, titulo, toda.Count, toda.Take(Tope).ToList(), Array.Empty<GrupoAviso>());
    }

    private static SeccionAviso Agrupada(string clave, string titulo, int total, List<GrupoAviso> grupos)
    {
        // Tope is one budget spent across groups in their given order, not a limit per group. With
        // groups of 30, 30 and 10 rows, the result keeps 30 and 20 rows and drops the third group
        // entirely.
        var resto = Tope;
        var salida = new List<GrupoAviso>();
        foreach (var g in grupos)
        {
            if (resto <= 0) break;
            var toma = g.Renglones.Take(resto).ToList();
            resto -= toma.Count;
            // Only the rows are replaced, so each group keeps the count it was built with, even
            // when its rows are trimmed.
            salida.Add(g with { Renglones = toma });
        }
        return new SeccionAviso(clave, titulo, total, Array.Empty<RenglonAviso>(), salida);
    }

    /// <summary>
    /// Titulo arrives already coalesced to an empty string in the query, so later checks only need
    /// to test for blank text.
    /// </summary>
    private sealed record Fila(int Id, int EmpresaId, string Razon, string Rfc, string Titulo, string Motivo,
        SeveridadPendiente Severidad, DateOnly? Vencimiento, DateTime PrimeraVezUtc, int? Ejercicio, int? Periodo, int? ResponsableId);

    /// <summary>
    /// El resumen del usuario para el envío de <paramref name="tipo"/>: sus pendientes abiertos
    /// (vencidos, que vencen hoy, de los próximos 7 días y los nuevos desde su último resumen), lo
    /// urgente de su equipo si es supervisor y lo que no tiene responsable si es administrador,
    /// según su umbral de severidad (en SoloAltos, solo la alta). null si el usuario no existe,
    /// está inactivo o no tiene correo.
    /// </summary>
    public async Task<ResumenAvisos?> ArmarAsync(int usuarioId, TipoEnvioAviso tipo, DateTime ahora, CancellationToken ct)
    {
        var u = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Id == usuarioId, ct);
        if (u is null || !u.Activo || string.IsNullOrWhiteSpace(u.Correo)) return null;

        // Today is the Mexico local date of ahora, so due dates are compared with the local day
        // rather than the UTC day.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora));
        // When ResolverAsync yields null, the stored role is used with an empty team, which
        // suppresses the team section and the team name lookup.
        var (rol, equipo) = await CatalogoPendientes.ResolverAsync(db, usuarioId, ct) ?? (u.Rol, new HashSet<int>());
        var soloAltos = tipo == TipoEnvioAviso.SoloAltos;

        // High severity always counts. Medium and low count only when the user opted in and the
        // send is not SoloAltos, and any other value never counts.
        bool CuentaUmbral(Fila f) => f.Severidad switch
        {
            SeveridadPendiente.Alta => true,
            SeveridadPendiente.Media => !soloAltos && u.AvisosMedia,
            SeveridadPendiente.Baja => !soloAltos && u.AvisosBaja,
            _ => false,
        };
        // Items with no due date are never overdue.
        bool Vencido(Fila f) => f.Vencimiento is { } d && d < hoy;

        // Los abiertos y no pospuestos de las empresas activas.
        var filas = await db.Pendientes.AsNoTracking()
            .Where(p => p.Estado == EstadoPendiente.Abierto && p.Empresa.Activa
                        && (p.PospuestoHasta == null || p.PospuestoHasta <= hoy))
            .Select(p => new Fila(p.Id, p.EmpresaId, p.Empresa.RazonSocial, p.Empresa.Rfc, p.Titulo ?? "", p.Motivo,
                p.Severidad, p.Vencimiento, p.PrimeraVezUtc, p.Ejercicio, p.Periodo, p.ResponsableId))
            .ToListAsync(ct);

        var nombres = await ResponsablesPendientes.NombresAsync(db, filas.Select(f => f.ResponsableId), ct);
        // Shows the title, or the motive when the title is blank. A responsible with no resolved
        // name shows as "#id".
        RenglonAviso Renglon(Fila f) => new(f.Id, f.EmpresaId, f.Razon, f.Rfc,
            string.IsNullOrWhiteSpace(f.Titulo) ? f.Motivo : f.Titulo, f.Severidad, f.Vencimiento,
            f.PrimeraVezUtc, f.Ejercicio, f.Periodo,
            f.ResponsableId is { } r ? nombres.GetValueOrDefault(r) ?? $"#{r}" : "Sin responsable");

        // The three date buckets are disjoint. For example, with hoy set to day 10, the
        // next-seven-days bucket spans days 11 through 17 inclusive.
        var propios = filas.Where(f => f.ResponsableId == usuarioId && CuentaUmbral(f)).ToList();
        var vencidos = propios.Where(Vencido).ToList();
        var venceHoy = propios.Where(f => f.Vencimiento == hoy).ToList();
        var proximos = propios.Where(f => f.Vencimiento is { } d && d > hoy && d <= hoy.AddDays(7)).ToList();
        var listados = vencidos.Concat(venceHoy).Concat(proximos).Select(f => f.Id).ToHashSet();
        // Nuevos: detectados después del último resumen y que no salen ya por su vencimiento.
        var desde = u.UltimoResumenUtc ?? ahora.AddDays(-1);
        // If there is no previous digest, the window is the 24 hours before ahora. Items already
        // listed by due date are excluded.
        var nuevos = propios.Where(f => f.PrimeraVezUtc > desde && !listados.Contains(f.Id)).ToList();

        var secciones = new List<SeccionAviso>
        {
            Plana("vencidos", "Vencidos", vencidos.Select(Renglon)),
            Plana("hoy", "Vencen hoy", venceHoy.Select(Renglon)),
            Plana("proximos", "Próximos 7 días", proximos.Select(Renglon)),
            Plana("nuevos", "Nuevos desde el último resumen", nuevos.Select(Renglon)),
        };

        // Lo urgente del equipo (supervisor): vencido o de severidad alta, por persona.
        var delEquipo = filas
            .Where(f => f.ResponsableId is { } r && equipo.Contains(r) && (Vencido(f) || f.Severidad == SeveridadPendiente.Alta))
            .ToList();
        // The team section ignores the user's severity threshold. It groups by responsible display
        // name alphabetically, and its total is every urgent team item, not only the listed ones.
        if (equipo.Count > 0)
            secciones.Add(Agrupada("equipo", "Urgente de tu equipo", delEquipo.Count,
                delEquipo.Select(Renglon)
                    .GroupBy(x => x.Responsable)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => new GrupoAviso(g.Key, "", g.Count(), Ordenar(g).ToList()))
                    .ToList()));

        // Lo que no tiene responsable (administrador): por cliente, los primeros de cada uno.
        var sinResponsable = filas.Where(f => f.ResponsableId is null).ToList();
        var esAdmin = rol == RolUsuario.Administrador;
        if (esAdmin)
        {
            // Unassigned items appear if they meet the threshold or are overdue even below it.
            // Clients are ordered by their worst severity, each capped at PorClienteSinResponsable
            // rows before the overall Tope budget applies.
            var visibles = sinResponsable.Where(f => CuentaUmbral(f) || Vencido(f)).ToList();
            secciones.Add(Agrupada("sin", "Sin responsable", visibles.Count,
                visibles.Select(Renglon)
                    .GroupBy(x => (x.EmpresaId, x.RazonSocial, x.Rfc))
                    .OrderByDescending(g => g.Max(x => x.Severidad))
                    .ThenBy(g => g.Key.RazonSocial, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => new GrupoAviso(g.Key.RazonSocial, g.Key.Rfc, g.Count(),
                        Ordenar(g).Take(PorClienteSinResponsable).ToList()))
                    .ToList()));
        }

        // These responsible ids of active companies feed two counts: companies assigned to this
        // user and companies with no responsible.
        var empresas = await db.Empresas.AsNoTracking()
            .Where(e => e.Activa)
            .Select(e => e.ResponsableId)
            .ToListAsync(ct);

        string nombreEquipo = "";
        // The team name comes from the first team this user supervises, and is empty when no row
        // matches.
        if (equipo.Count > 0)
            nombreEquipo = await db.Equipos.AsNoTracking()
                .Where(q => q.SupervisorId == usuarioId)
                .Select(q => q.Nombre)
                .FirstOrDefaultAsync(ct) ?? "";

        // SoloAltos skips the installation query entirely. Otherwise the same opt-in rules as
        // CuentaUmbral filter the installation notices.
        var instalacion = soloAltos
            ? (IReadOnlyList<AvisoInstalacion>)Array.Empty<AvisoInstalacion>()
            : (await ConsultaPendientesInstalacion.AbiertosAsync(db, rol, ct))
                .Where(a => a.Severidad == SeveridadPendiente.Alta
                         || (a.Severidad == SeveridadPendiente.Media && u.AvisosMedia)
                         || (a.Severidad == SeveridadPendiente.Baja && u.AvisosBaja))
                .ToList();

        // The per-bucket counts are the full counts, not the capped rows. AltosSinResponsable is
        // zero for non-administrators. PendientesDistintos counts distinct titles (falling back to
        // the motive) ignoring case across the three date buckets, leaving out the new items.
        return new ResumenAvisos(
            u.Id, u.NombreParaMostrar, u.Correo!, u.Rol, tipo, hoy, u.FrecuenciaAvisos, u.AvisosBaja, u.AvisosMedia,
            vencidos.Count, venceHoy.Count, proximos.Count, nuevos.Count,
            empresas.Count(r => r == usuarioId),
            secciones,
            empresas.Count(r => r is null),
            sinResponsable.Count,
            nombreEquipo,
            equipo.Count)
        {
            Instalacion = instalacion,
            AltosSinResponsable = esAdmin ? sinResponsable.Count(f => f.Severidad == SeveridadPendiente.Alta) : 0,
            EquipoVencidos = delEquipo.Count(Vencido),
            PendientesDistintos = vencidos.Concat(venceHoy).Concat(proximos)
                .Select(f => string.IsNullOrWhiteSpace(f.Titulo) ? f.Motivo : f.Titulo)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Count(),
        };
    }
}
