/*
 * Keeps a company's stored accounting-base rows in step with what the accounting reader reports.
 * ObtenerAsync loads the rows, or detects and inserts them through DetectarAsync when there are
 * none. It reads each base's identity through a one-minute cache, and Revisar decides each row's
 * state; for rows without a registered GUID, Revisar also fills in the registered GUID, RFC and
 * EsDelAdd. Changed rows are written with ExecuteUpdateAsync, and tracked copies in the shared
 * context are then aligned. A change of state in any row asks the optional notifier to re-evaluate
 * the company's pending items.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Servicios;

public sealed class BasesContablesEmpresa(AppDbContext db,
    DbContextOptions<AppDbContext> opciones,
    ILectorContabilidad lector,
    IMemoryCache cache,
    TimeProvider reloj,
    ILogger<BasesContablesEmpresa> logger,
    Pendientes.IAvisoPendientes? avisoPendientes = null) : IBasesContablesEmpresa
{
    public async Task<BasesDeEmpresa> ObtenerAsync(Empresa empresa, CancellationToken ct, bool sinCache = false)
    {
        if (!empresa.TieneAdd)
        {
            return BasesDeEmpresa.Ninguna;
        }

        // Rows are read without tracking, so Revisar's changes reach the database only through
        // PersistirRevisionAsync. Ordering by Id makes the lowest-Id row win EsDelAdd when several
        // qualify.
        var filas = await db.EmpresasBasesContables.AsNoTracking()
            .Where(b => b.EmpresaId == empresa.Id).OrderBy(b => b.Id).ToListAsync(ct);

        if (filas.Count == 0)
        {
            // Runs only when the company has no stored rows; detected rows whose insert failed
            // come back with Id 0 and are revised but not persisted.
            filas = await DetectarAsync(empresa, sinCache, ct);
            if (filas.Count == 0)
            {
                return BasesDeEmpresa.Ninguna;
            }
        }

        var resultado = new List<BaseContableRevisada>();
        var cambioEstado = false;

        var identidades = new List<IdentidadBaseContable>(filas.Count);
        foreach (var e in filas)
        {
            identidades.Add(await LeerIdentidadAsync(e.Alias, sinCache, ct));
        }

        // True when a row without a registered GUID reads a base whose RFC and GUID match the
        // company; Revisar uses it to stop a non-matching row from taking EsDelAdd first.
        var hayMigradaCoincidente = filas.Where((f, r) => f.GuidDslRegistrado == null && CoincideConElAdd(empresa, identidades[r])).Any();

        for (var i = 0; i < filas.Count; i++)
        {
            var fila = filas[i];
            var identidad = identidades[i];

            var estadoAntes = fila.Estado;
            var vistaAntes = fila.GuidDslVisto;
            var ligaAntes = (fila.GuidDslRegistrado, fila.RfcRegistrado, fila.EsDelAdd);

            // Revisar may set GuidDslRegistrado, RfcRegistrado and EsDelAdd on fila itself, so the
            // link values are captured before the call and compared after it.
            var (estado, guidVisto) = Revisar(empresa, fila, identidad, filas, hayMigradaCoincidente);

            var antes = estadoAntes != estado || !IgualGuid(vistaAntes, guidVisto) ||
                ligaAntes != (fila.GuidDslRegistrado, fila.RfcRegistrado, fila.EsDelAdd);

            if (antes)
            {
                // Only a change of Estado triggers re-evaluation; a row whose seen GUID or link
                // values changed is still persisted but does not count.
                cambioEstado |= estadoAntes != estado;
                fila.Estado = estado;
                fila.GuidDslVisto = guidVisto;
                fila.UltimaRevisionUtc = reloj.GetUtcNow().UtcDateTime;
                await PersistirRevisionAsync(empresa, fila, ct);
            }

            resultado.Add(new BaseContableRevisada(fila.Alias, estado, fila.EsDelAdd, fila.GuidDslRegistrado, guidVisto, identidad.Rfc, identidad.Nombre));
        }

        if (cambioEstado)
        {
            avisoPendientes?.Reevaluar([empresa.Id], FuentePendientes.Contabilizacion);
        }

        return new BasesDeEmpresa(resultado);
    }

    private static bool CoincideConElAdd(Empresa empresa, IdentidadBaseContable identidad) =>
        identidad.Estado == EstadoIdentidadBase.Legible &&
        RfcCoincide(empresa.Rfc, identidad.Rfc) &&
        IgualGuid(IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl), empresa.GuidEmpresaDalriren);

    /// <summary>
    /// Example: two rows without a registered GUID and with the company RFC. Id 1 reads another
    /// GUID and Id 2 reads the company's. Because hayMigradaCoincidente is true, row 1 gets
    /// IdentificadorCambiado without EsDelAdd. Row 2 becomes Vigente and takes EsDelAdd.
    /// </summary>
    private static (EstadoBaseContable Estado, string? GuidVisto) Revisar(Empresa empresa, EmpresaBaseContable fila, IdentidadBaseContable identidad, List<EmpresaBaseContable> filas, bool hayMigradaCoincidente)
    {
        // Unreadable bases report no seen GUID, so GuidDslVisto is cleared when a base stops being
        // readable.
        switch (identidad.Estado)
        {
            case EstadoIdentidadBase.NoExiste:
                return (EstadoBaseContable.NoExiste, null);
            case EstadoIdentidadBase.SinPermiso:
                return (EstadoBaseContable.SinPermiso, null);
            case EstadoIdentidadBase.NoSeLee:
                return (EstadoBaseContable.NoSeLee, null);
        }

        var guid = IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl);

        if (!RfcCoincide(empresa.Rfc, identidad.Rfc))
        {
            return (EstadoBaseContable.RfcDistinto, guid);
        }

        // A row without a registered GUID is registered on its first readable revision; later
        // calls only compare GUIDs below.
        if (fila.GuidDslRegistrado == null)
        {
            fila.RfcRegistrado = IdentidadBaseContable.NormalizarRfc(identidad.Rfc);

            if (IgualGuid(guid, empresa.GuidEmpresaDalriren))
            {
                fila.GuidDslRegistrado = guid;
                if (!filas.Any(f => f != fila && f.EsDelAdd))
                {
                    fila.EsDelAdd = true;
                }

                return (EstadoBaseContable.Vigente, guid);
            }

            // The company's GUID, not the one read, is registered, so the row stays
            // IdentificadorCambiado until the base reports the company's GUID.
            fila.GuidDslRegistrado = IdentidadBaseContable.NormalizarGuid(empresa.GuidEmpresaDalriren);
            if (!hayMigradaCoincidente && !filas.Any(f => f != fila && f.EsDelAdd))
            {
                fila.EsDelAdd = true;
            }
            return (EstadoBaseContable.IdentificadorCambiado, guid);
        }

        if (!IgualGuid(guid, fila.GuidDslRegistrado))
        {
            return (EstadoBaseContable.IdentificadorCambiado, guid);
        }

        return (EstadoBaseContable.Vigente, guid);
    }

    private async Task<List<EmpresaBaseContable>> DetectarAsync(Empresa empresa, bool sinCache, CancellationToken ct)
    {
        var alias = await lector.DetectarBasesAsync(empresa.GuidEmpresaDalriren, ct);
        if (alias == null || alias.Count == 0)
        {
            return [];
        }

        // Aliases stored for any company, not only this one, are left out; the query follows the
        // database collation, the check below ignores case.
        var ocupadas = await db.EmpresasBasesContables.Where(b => alias.Contains(b.Alias)).Select(b => b.Alias).ToListAsync(ct);

        var nuevas = new List<EmpresaBaseContable>();
        foreach (var a in alias)
        {
            if (ocupadas.Contains(a, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var identidad = await LeerIdentidadAsync(a, sinCache, ct);
            // One unreadable alias aborts detection with an exception before anything is saved,
            // while a missing base or one with another RFC is just skipped.
            if (identidad.Estado is EstadoIdentidadBase.SinPermiso or EstadoIdentidadBase.NoSeLee)
            {
                throw new InvalidOperationException($"No se pudo leer la base contable {a}; revisa el permiso de lectura de la app.");
            }

            if (identidad.Estado != EstadoIdentidadBase.Legible || !RfcCoincide(empresa.Rfc, identidad.Rfc))
            {
                continue;
            }

            var guid = IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl);
            // EsDelAdd goes only to the first detected base whose GUID equals the company's.
            nuevas.Add(new EmpresaBaseContable
            {
                EmpresaId = empresa.Id,
                Alias = a,
                Origen = OrigenBaseContable.Detectada,
                LigadaUtc = reloj.GetUtcNow().UtcDateTime,
                GuidDslRegistrado = guid,
                RfcRegistrado = IdentidadBaseContable.NormalizarRfc(identidad.Rfc),
                EsDelAdd = IgualGuid(guid, empresa.GuidEmpresaDalriren) && !nuevas.Any(n => n.EsDelAdd),
            });
        }

        if (nuevas.Count == 0)
        {
            return nuevas;
        }

        try
        {
            // A separate context keeps the new rows out of db's change tracker, so a failed insert
            // leaves nothing pending there; the failure is only logged and the rows are still
            // returned.
            await using var insercion = new AppDbContext(opciones);
            insercion.EmpresasBasesContables.AddRange(nuevas);
            await insercion.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "No se pudieron guardar las bases contables detectadas de {Rfc}", empresa.Rfc);
        }

        return nuevas;
    }

    public static readonly TimeSpan VigenciaIdentidad = TimeSpan.FromMinutes(1);

    private async Task<IdentidadBaseContable> LeerIdentidadAsync(string alias, bool sinCache, CancellationToken ct)
    {
        var clave = "contabilidad:identidad:" + alias.ToLowerInvariant();
        var ahora = reloj.GetUtcNow();
        // LeidaEn is checked against the injected clock because the entry's own expiration follows
        // the cache's clock. With sinCache the cache is skipped for reading but still refreshed.
        if (!sinCache && cache.TryGetValue(clave, out IdentidadLeida? leida) && leida != null && ahora - leida.LeidaEn < VigenciaIdentidad)
        {
            return leida.Identidad;
        }

        var identidad = await lector.LeerIdentidadAsync(alias, ct);
        cache.Set(clave, new IdentidadLeida(ahora, identidad), VigenciaIdentidad);
        return identidad;
    }

    private sealed record IdentidadLeida(DateTimeOffset LeidaEn, IdentidadBaseContable Identidad);

    private async Task PersistirRevisionAsync(Empresa empresa, EmpresaBaseContable fila, CancellationToken ct)
    {
        // Id 0 means the row was never saved, so there is nothing to update.
        if (fila.Id == 0)
        {
            return;
        }

        try
        {
            // The update goes straight to the database; on failure it is only logged and the
            // caller's result still shows the new state.
            await db.EmpresasBasesContables.Where(b => b.Id == fila.Id).ExecuteUpdateAsync(s =>
            {
                s.SetProperty(b => b.Estado, fila.Estado).SetProperty(b => b.GuidDslVisto, fila.GuidDslVisto)
                .SetProperty(b => b.UltimaRevisionUtc, fila.UltimaRevisionUtc)
                .SetProperty(b => b.GuidDslRegistrado, fila.GuidDslRegistrado).SetProperty(b => b.RfcRegistrado, fila.RfcRegistrado)
                .SetProperty(b => b.EsDelAdd, fila.EsDelAdd);
            }, ct);

            SincronizarSeguimiento(fila);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "No se pudo guardar la revisión de las bases contables de {Rfc}", empresa.Rfc);
        }
    }

    private void SincronizarSeguimiento(EmpresaBaseContable fila)
    {
        // Setting both original and current values keeps a later SaveChanges on db from seeing the
        // row as modified or writing the old values back.
        foreach (var entrada in db.ChangeTracker.Entries<EmpresaBaseContable>())
        {
            if (entrada.Entity.Id != fila.Id || entrada.State is EntityState.Added or EntityState.Detached)
            {
                continue;
            }

            void Fijar(string propiedad, object? valor)
            {
                entrada.Property(propiedad).OriginalValue = valor;
                entrada.Property(propiedad).CurrentValue = valor;
            }

            Fijar(nameof(EmpresaBaseContable.Estado), fila.Estado);
            Fijar(nameof(EmpresaBaseContable.GuidDslVisto), fila.GuidDslVisto);
            Fijar(nameof(EmpresaBaseContable.UltimaRevisionUtc), fila.UltimaRevisionUtc);
            Fijar(nameof(EmpresaBaseContable.GuidDslRegistrado), fila.GuidDslRegistrado);
            Fijar(nameof(EmpresaBaseContable.RfcRegistrado), fila.RfcRegistrado);
            Fijar(nameof(EmpresaBaseContable.EsDelAdd), fila.EsDelAdd);
        }
    }

    /// <summary>
    /// Whitespace is removed and case ignored, so " abc 123 " matches "ABC123"; a blank or null
    /// company RFC never matches.
    /// </summary>
    public static bool RfcCoincide(string? rfcEmpresa, string? rfcBase)
    {
        var empresa = Normalizar(rfcEmpresa);
        return empresa != null && empresa == Normalizar(rfcBase);
    }

    private static string? Normalizar(string? rfc) =>
        string.IsNullOrWhiteSpace(rfc) ? null : new string(rfc.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Two values that both normalize to null compare equal.
    /// </summary>
    private static bool IgualGuid(string? a, string? b) =>
        string.Equals(IdentidadBaseContable.NormalizarGuid(a), IdentidadBaseContable.NormalizarGuid(b), StringComparison.OrdinalIgnoreCase);
}
