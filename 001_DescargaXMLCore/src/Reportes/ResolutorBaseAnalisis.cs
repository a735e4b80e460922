using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Decide, ANTES de leer nada, de qué contabilidad se sacan los estados financieros de una empresa.
/// Sin esto, se enseña un Estado de Resultados mezclado de varias contabilidades con pólizas repetidas.
/// </summary>
public sealed class ResolutorBaseAnalisis
{
    /// <summary>
    /// Vencimiento corto de la decisión cacheada: decidir obliga a volver a leer los saldos y
    /// pólizas de todas las candidatas.
    /// </summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    private readonly IBasesContablesEmpresa _bases;
    private readonly ILectorContabilidad _lector;
    private readonly IMemoryCache _cache;

    public ResolutorBaseAnalisis(IBasesContablesEmpresa bases, ILectorContabilidad lector,
        IMemoryCache cache)
    {
        _bases = bases;
        _lector = lector;
        _cache = cache;
    }

    /// <summary>
    /// Clave de la decisión cacheada: empresa + ejercicios pedidos + alias vigentes con su estado.
    /// Sin los alias y su vigencia, reactivar una contabilidad vieja mostraba la base equivocada
    /// hasta que pasara el vencimiento.
    /// </summary>
    public static string ClaveCache(int empresaId, IEnumerable<int> anios,
        IEnumerable<string> aliasVigentes) =>
        $"base-analisis:{empresaId}:{string.Join(",", anios.Distinct().OrderBy(a => a))}" +
        $":{string.Join(",", aliasVigentes.Select(a => a.ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal))}";

    public async Task<ResolucionBaseContable> ResolverAsync(Empresa empresa, string? baseSolicitada,
        IReadOnlyList<int> anios, CancellationToken ct)
    {
        if (!empresa.TieneAdd)
            return new ResolucionBaseContable(null, EstadoEstadosFinancieros.SinAdd,
                "La empresa no tiene el ADD configurado: no hay contabilidad que leer.",
                Array.Empty<BaseParaElegir>(), Array.Empty<AvisoEstados>());

        var resolucion = await _bases.ObtenerAsync(empresa, ct, false);
        var avisos = AvisoBaseContable.De(empresa, resolucion)
            .Select(a => new AvisoEstados("BasesNoVigentes",
                TextosBaseContable.Aviso(a, "Revisa la sección Contabilidad de la empresa."))).ToList();
        var vigentes = resolucion.Bases
            .Where(b => b.Estado == EstadoBaseContable.Vigente).ToList();

        if (vigentes.Count == 0)
            return new ResolucionBaseContable(null, EstadoEstadosFinancieros.SinBasesVigentes,
                resolucion.Bases.Count == 0
                    ? "La empresa no tiene una contabilidad de CONTPAQi ligada."
                    : "Ninguna contabilidad de la empresa se puede leer ahora. "
                      + "Revisa la sección Contabilidad de la empresa.",
                Array.Empty<BaseParaElegir>(), avisos);

        // An explicit base skips the cache and the per-year reads. It only has to match a valid
        // alias, ignoring case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(baseSolicitada))
        {
            var pedida = baseSolicitada.Trim();
            var elegida = vigentes.FirstOrDefault(b =>
                string.Equals(b.Alias, pedida, StringComparison.OrdinalIgnoreCase));
            return elegida is not null
                ? new ResolucionBaseContable(elegida.Alias, EstadoEstadosFinancieros.Ok, null,
                    Array.Empty<BaseParaElegir>(), avisos)
                : new ResolucionBaseContable(null, EstadoEstadosFinancieros.BaseInvalida,
                    $"La contabilidad \"{pedida}\" no es una de las vigentes de la empresa " +
                    $"({string.Join(", ", vigentes.Select(v => v.Alias))}).",
                    Array.Empty<BaseParaElegir>(), avisos);
        }

        // A single valid base is used without checking that it has data for the requested years.
        if (vigentes.Count == 1)
            return new ResolucionBaseContable(vigentes[0].Alias, EstadoEstadosFinancieros.Ok, null,
                Array.Empty<BaseParaElegir>(), avisos);

        // Hay varias vigentes: una BD es de UN ejercicio, así que se decide ejercicio por ejercicio.
        // La decisión se cachea: evita releer de más al reabrir la pantalla o el PDF, pero con
        // vencimiento corto para no servir una decisión vieja.
        var clave = ClaveCache(empresa.Id, anios, vigentes.Select(v => v.Alias));
        // The key for company 7, years 2024,2023,2023 and aliases "B","a" is
        // "base-analisis:7:2023,2024:a,b", so year order, repeats and alias case don't split the
        // cache. On a hit, fresh "BasesNoVigentes" warnings replace the cached ones so they aren't
        // listed twice, while per-year warnings come from the cached result.
        if (_cache.TryGetValue(clave, out ResolucionBaseContable? cacheada) && cacheada is not null)
            // Se siguen devolviendo los avisos: que estén en la caché no significa que se corrigieran.
            return cacheada with
            {
                Avisos = avisos.Concat(cacheada.Avisos.Where(a =>
                    a.Codigo != "BasesNoVigentes")).ToList()
            };

        var resolucionFinal = await DecidirPorEjercicioAsync(vigentes, anios, avisos, ct);
        // Only the several-bases path is cached, and that includes ElegirBase and SinBasesVigentes
        // outcomes.
        _cache.Set(clave, resolucionFinal, VigenciaCache);
        return resolucionFinal;
    }

    private async Task<ResolucionBaseContable> DecidirPorEjercicioAsync(List<BaseContableRevisada> vigentes,
        IReadOnlyList<int> anios, List<AvisoEstados> avisos, CancellationToken ct)
    {
        var paraElegir = new List<BaseParaElegir>();
        var porAnio = new Dictionary<int, string?>();

        foreach (var anio in anios.Distinct())
        {
            var datos = new Dictionary<string, (bool Saldos, bool Pólizas)>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in vigentes)
            {
                // There is one read per valid base per distinct year, so 3 bases and 2 years cost
                // 6 reads, which is what the cache saves.
                var corte = await _lector.SaldosAlCorteAsync(b.Alias, null, anio, new[] { anio }, ct);
                // Los cargos y abonos del ejercicio también cuentan como “la BD tiene pólizas”:
                // una contabilidad que solo trae movimientos, sin saldo inicial, también cuenta.
                var tienePolizas = corte.CargosYAbonos.Count > 0;
                // Saldos is true when there is a non-carried balance or any movement. Pólizas also
                // accepts balances marked Arrastrado, so a base with only carried-over balances
                // has pólizas but no balances of its own for the year.
                datos[b.Alias] = (corte.Saldos.Any(s => !s.Arrastrado) || tienePolizas,
                    corte.Saldos.Count > 0 || tienePolizas);
            }

            var decision = ReglaBaseEjercicio.Decidir(anio, vigentes, b => datos[b.Alias].Saldos,
                b => datos[b.Alias].Pólizas);
            porAnio[anio] = decision.Alias;
            if (decision.Aviso is not null) avisos.Add(decision.Aviso);

            if (decision.HayQueElegir)
                foreach (var b in decision.Candidatas)
                {
                    // An alias that is a candidate in several years ends up as one entry whose
                    // years accumulate, e.g. [2023, 2024].
                    var ejercicios = paraElegir.FirstOrDefault(p => p.Alias == b.Alias)?.Ejercicios
                        ?? Array.Empty<int>();
                    paraElegir.RemoveAll(p => p.Alias == b.Alias);
                    paraElegir.Add(new BaseParaElegir(b.Alias, b.Nombre, b.EsDelAdd,
                        ejercicios.Append(anio).ToList()));
                }
        }

        // Any year that needs a choice makes the whole result ElegirBase, even when other years
        // were resolved.
        if (paraElegir.Count > 0)
            return new ResolucionBaseContable(null, EstadoEstadosFinancieros.ElegirBase,
                "Hay más de una contabilidad con saldos del mismo ejercicio y ninguna es la del ADD: " +
                "elige una (parámetro base).", paraElegir, avisos);

        // Years with no decided base are ignored, and Ok requires all the remaining years to agree
        // on one base.
        var usadas = porAnio.Values.Where(v => v is not null).Select(v => v!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (usadas.Count == 1)
            return new ResolucionBaseContable(usadas[0], EstadoEstadosFinancieros.Ok, null,
                Array.Empty<BaseParaElegir>(), avisos);
        if (usadas.Count == 0)
            return new ResolucionBaseContable(null, EstadoEstadosFinancieros.SinBasesVigentes,
                "La contabilidad no tiene saldos de los ejercicios pedidos.",
                Array.Empty<BaseParaElegir>(), avisos);

        // Los ejercicios pedidos caen en contabilidades distintas: ahí sí no se puede mezclar.
        return new ResolucionBaseContable(null, EstadoEstadosFinancieros.ElegirBase,
            "Los ejercicios pedidos caen en contabilidades distintas: elige una (parámetro base).",
            vigentes.Where(v => usadas.Contains(v.Alias, StringComparer.OrdinalIgnoreCase))
                .Select(v => new BaseParaElegir(v.Alias, v.Nombre, v.EsDelAdd, anios.ToList())).ToList(), avisos);
    }
}
