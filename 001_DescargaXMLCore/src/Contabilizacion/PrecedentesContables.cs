using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Recomendador de precedentes contables para la contabilización semiautomática de CFDIs
/// descargados. Para cada CFDI busca la póliza de un CFDI anterior de la misma contraparte,
/// sentido y tipo; si no la hay, la de un RFC parecido, y completa las cuentas de la
/// contraparte con el padrón contable (clientes o proveedores según el sentido). No persiste
/// resultados: devuelve un mapa UUID → precedente. Los precedentes se cachean en memoria de
/// proceso; máximo 20 candidatos por pendiente.
/// </summary>
public sealed partial class PrecedentesContables
{
    /// <summary>Vigencia de la caché compartida entre invocaciones.</summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>Máximo de candidatos por precedente.</summary>
    public const int MaximoCandidatos = 20;

    /// <summary>Máximo de pólizas de un RFC parecido que se arman a precedente.</summary>
    public const int MaximoParecidos = 20;

    /// <summary>Origen de la evidencia del precedente sugerido: historial contable propio.</summary>
    public const string OrigenHistorial = "historial";

    /// <summary>Origen "parecido": precedente propagado de otra póliza de un RFC parecido.</summary>
    public const string OrigenParecido = "parecido";

    /// <summary>Origen "padron": cuenta tomada del padrón contable.</summary>
    public const string OrigenPadron = "padron";

    private const string Emitida = "Emitida";
    private const string Recibida = "Recibida";

    /// <summary>RFCs genéricos que jamás cuentan como evidencia de similitud.</summary>
    private static readonly string[] RfcGenericos = ["XAXX010101000", "XEXX010101000"];

    private const int LargoClaveProdServ = 8;

    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly IMemoryCache _cache;

    public PrecedentesContables(AppDbContext db, ILectorContabilidad lector, IMemoryCache cache)
    {
        _db = db;
        _lector = lector;
        _cache = cache;
    }

    /// <summary>Clave de la caché de proceso del precedente de un CFDI.</summary>
    public static string ClaveCache(int empresaId, string alias, string uuid) =>
        $"precedente-contable:{empresaId}:{alias}:{uuid.Trim().ToUpperInvariant()}";

    /// <summary>
    /// Precedente de un RFC nombrado explícitamente: toma el CFDI I/E no cancelado más
    /// reciente de la empresa con ese RFC como contraparte y busca, como en
    /// <see cref="BuscarAsync"/>, la póliza de un RFC parecido. No cachea.
    /// </summary>
    public async Task<FuenteParecido?> ParecidoDeRfcAsync(int empresaId, string alias, string rfc, CancellationToken ct)
    {
        // The alias is validated before any query or cache key uses it.
        if (!NombreBaseContable.EsValido(alias)) throw new ArgumentException("Nombre de base contable inválido: '" + alias + "'.", nameof(alias));

        var rfcNormalizado = Norm(rfc);
        // Generic RFCs never count as similarity evidence, so they yield no result.
        if (rfcNormalizado.Length == 0 || EsGenerico(rfcNormalizado)) return null;

        var rfcEmpresaCrudo = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct);
        var rfcEmpresa = Norm(rfcEmpresaCrudo);
        if (rfcEmpresa.Length == 0) return null;

        // El CFDI I/E no cancelado más reciente de la empresa con ese RFC como contraparte.
        var cfdi = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId
                && !c.EsCancelado
                && (c.TipoComprobante == "I" || c.TipoComprobante == "E")
                && ((c.RfcEmisor == rfcEmpresa && c.RfcReceptor == rfcNormalizado)
                    || (c.RfcReceptor == rfcEmpresa && c.RfcEmisor == rfcNormalizado)))
            .OrderByDescending(c => c.Fecha)
            .ThenBy(c => c.Uuid)
            .FirstOrDefaultAsync(ct);
        if (cfdi is null) return null;

        // Null only if neither stored party equals the company RFC once trimmed. Then there is no
        // side to rank from.
        var lado = Lado(cfdi.RfcEmisor, cfdi.RfcReceptor, rfcEmpresa);
        if (lado is null) return null;

        var pendiente = new Pendiente(cfdi, lado.Value.Sentido, lado.Value.Contraparte);
        var ranking = await RankingParecidosAsync(empresaId, rfcEmpresa, [pendiente], ct);
        // The ranking covers this single pending, so its keys contain only cfdi.Uuid.
        var primera = await PrimeraPolizaPorUuidAsync(alias, ranking.Values.SelectMany(l => l).SelectMany(r => r.Cfdis).Select(k => k.Uuid).Distinct().ToList(), ct);
        var elegido = ElegirParecido(ranking.GetValueOrDefault(cfdi.Uuid), primera);
        return elegido is null ? null : new FuenteParecido(elegido.Value.Rfc, elegido.Value.Poliza.Poliza);
    }

    private static (string Sentido, string Contraparte)? Lado(string rfcEmisor, string rfcReceptor, string rfcEmpresa)
    {
        // The emitter is checked first, so a CFDI from the company to itself is Emitida, with the
        // company as counterparty.
        if (string.Equals(rfcEmisor.Trim(), rfcEmpresa, StringComparison.OrdinalIgnoreCase))
            return (Emitida, rfcReceptor.Trim().ToUpperInvariant());
        if (string.Equals(rfcReceptor.Trim(), rfcEmpresa, StringComparison.OrdinalIgnoreCase))
            return (Recibida, rfcEmisor.Trim().ToUpperInvariant());
        return null;
    }

    /// <summary>RFC normalizado: mayúsculas + Trim y nada más.</summary>
    private static string Norm(string? rfc) => (rfc ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Compared ignoring case, so lowercase generic RFCs are also excluded.
    /// </summary>
    private static bool EsGenerico(string rfc) => RfcGenericos.Contains(rfc, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resuelve el precedente de cada CFDI: primero la póliza de un CFDI anterior de la misma
    /// contraparte, sentido y tipo; para los pendientes sin esa evidencia directa, la póliza de
    /// un RFC parecido (marcada <see cref="OrigenParecido"/>) más las cuentas del padrón
    /// contable, lado determinado por el sentido. Los resultados se cachean por
    /// <see cref="VigenciaCache"/>.
    /// </summary>
    /// <param name="cfdis">CFDIs pendientes de una empresa, con sus RFC reales.</param>
    /// <param name="alias">Nombre de la base contable.</param>
    /// <returns>Mapa UUID → precedente (nunca null: sin entrada = sin precedente).</returns>
    public async Task<IReadOnlyDictionary<string, PrecedenteCfdi>> BuscarAsync(
        int empresaId, string alias,
        IReadOnlyList<CfdiDescargado> cfdis, CancellationToken ct)
    {
        if (!NombreBaseContable.EsValido(alias)) throw new ArgumentException("Nombre de base contable inválido: '" + alias + "'.", nameof(alias));

        // Case-insensitive, so UUIDs differing only in case collapse into one entry.
        var resultado = new Dictionary<string, PrecedenteCfdi>(StringComparer.OrdinalIgnoreCase);

        // Pasada 1: los ya resueltos salen de la caché de proceso.
        var faltantes = new List<CfdiDescargado>();
        foreach (var cfdi in cfdis)
        {
            // A hit counts only when the stored value is non-null. The key trims and uppercases
            // the UUID, so UUIDs differing only in case or surrounding spaces share one entry.
            if (_cache.TryGetValue(ClaveCache(empresaId, alias, cfdi.Uuid), out PrecedenteCfdi? cacheado) && cacheado is not null)
                resultado[cfdi.Uuid] = cacheado;
            else
                faltantes.Add(cfdi);
        }
        // When everything came from the cache, the database is never touched.
        if (faltantes.Count == 0) return resultado;

        var rfcEmpresaCrudo = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct);
        // Only trimmed, unlike Norm. Lado compares ignoring case, so the missing uppercase does
        // not affect which side is chosen.
        var rfcEmpresa = (rfcEmpresaCrudo ?? "").Trim();

        // Pendientes accionables: la empresa debe ser parte (emisor o receptor).
        var pendientes = new List<Pendiente>();
        foreach (var cfdi in faltantes)
        {
            // With no company RFC, no pending can be resolved and every CFDI gets an empty
            // precedent.
            var lado = rfcEmpresa.Length == 0 ? null : Lado(cfdi.RfcEmisor, cfdi.RfcReceptor, rfcEmpresa);
            if (lado is null) resultado[cfdi.Uuid] = SinPrecedente(cfdi.Uuid);
            else pendientes.Add(new Pendiente(cfdi, lado.Value.Sentido, lado.Value.Contraparte));
        }
        // Every remaining CFDI already got an empty precedent above.
        if (pendientes.Count == 0) return resultado;

        // Candidatos de la empresa: CFDIs de las mismas contrapartes.
        var candidatos = await CandidatosAsync(empresaId, rfcEmpresa, pendientes, ct);

        // Candidatos de cada pendiente: mismo tipo, sentido y contraparte, anteriores, del más reciente; máx. 20.
        var listaPorPendiente = new Dictionary<string, List<CandidatoCfdi>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pendientes)
        {
            // Only strictly earlier dates count, so a CFDI with the same timestamp is never a
            // candidate. Ties on date are broken by ordinal UUID so the list is stable across
            // calls.
            listaPorPendiente[p.Cfdi.Uuid] = candidatos
                .Where(k => k.Tipo == p.Cfdi.TipoComprobante && k.Fecha < p.Cfdi.Fecha
                    && !string.Equals(k.Uuid, p.Cfdi.Uuid, StringComparison.OrdinalIgnoreCase)
                    && k.Sentido == p.Sentido && k.Contraparte == p.Contraparte)
                .OrderByDescending(k => k.Fecha)
                .ThenBy(k => k.Uuid, StringComparer.Ordinal)
                .Take(MaximoCandidatos)
                .ToList();
        }

        // La primera póliza en la que aparece cada UUID candidato.
        var primera = await PrimeraPolizaPorUuidAsync(alias,
            listaPorPendiente.Values.SelectMany(l => l).Select(k => k.Uuid).Distinct().ToList(), ct);

        // Evidencia directa: p tiene su precedente si alguno de sus candidatos aparece
        // dentro de una póliza.
        var elegidos = new Dictionary<string, (CandidatoCfdi Candidato, PolizaCfdiConId Poliza)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pendientes)
        {
            // Candidates are newest first, so the precedent is the most recent one that appears in
            // some policy. A pending left out of elegidos goes to the similar-RFC search.
            foreach (var candidato in listaPorPendiente[p.Cfdi.Uuid])
            {
                if (!primera.TryGetValue(candidato.Uuid, out var poliza)) continue;
                elegidos[p.Cfdi.Uuid] = (candidato, poliza);
                break;
            }
        }

        var sinHistorial = pendientes.Where(p => !elegidos.ContainsKey(p.Cfdi.Uuid)).ToList();

        // RFC parecido: sólo para los pendientes sin evidencia directa.
        var ranking = await RankingParecidosAsync(empresaId, rfcEmpresa, sinHistorial, ct);
        // This replaces the direct-evidence map. That is harmless because elegidos already holds
        // the policies chosen from it.
        primera = await PrimeraPolizaPorUuidAsync(alias,
            ranking.Values.SelectMany(l => l).SelectMany(r => r.Cfdis).Select(k => k.Uuid).Distinct().ToList(), ct);
        var parecidos = new Dictionary<string, (string Rfc, PolizaCfdiConId Poliza)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in sinHistorial)
        {
            var parecido = ElegirParecido(ranking.GetValueOrDefault(p.Cfdi.Uuid), primera);
            if (parecido is not null) parecidos[p.Cfdi.Uuid] = parecido.Value;
        }

        // Un solo recorrido de los movimientos de las pólizas a usar (las propias + las
        // elegidas por RFC parecido) en lugar de una consulta por UUID.
        var idsPoliza = elegidos.Values.Select(x => x.Poliza.IdPoliza)
            .Concat(parecidos.Values.Select(x => x.Poliza.IdPoliza))
            .Distinct().ToList();
        // Skips the reader call when no policy was chosen.
        var movimientos = idsPoliza.Count == 0
            ? new List<MovimientoContable>()
            : (await _lector.MovimientosDePolizasAsync(alias, idsPoliza, ct)).ToList();
        var porPoliza = movimientos.GroupBy(m => m.IdPoliza).ToDictionary(g => g.Key, g => (IReadOnlyList<MovimientoContable>)g.ToList());

        // Padrón contable: sólo se lee si hay pendientes sin evidencia directa.
        var padron = sinHistorial.Count == 0 ? null : await _lector.PadronContableAsync(alias, ct);
        var padronRecibidos = padron is null ? new Dictionary<string, string>() : CodigosPorRfc(padron, emitido: false);
        var padronEmitidos = padron is null ? new Dictionary<string, string>() : CodigosPorRfc(padron, emitido: true);
        // These codes only decide whether the catalog must be loaded. Accounts are resolved per
        // pending later.
        var codigosPadron = sinHistorial
            .Select(p => (p.Sentido == Emitida ? padronEmitidos : padronRecibidos).GetValueOrDefault(p.Contraparte))
            .Where(c => c is not null)
            .Distinct()
            .ToList();

        // Catálogo completo, una sola vez por llamada, si hay pólizas o códigos del padrón que resolver.
        var catalogo = new Dictionary<int, CuentaCatalogoContable>();
        var porCodigo = new Dictionary<string, CuentaCatalogoContable>(StringComparer.Ordinal);
        // The catalog is read only when a policy or padrón code needs resolving. TryAdd keeps the
        // first account for a repeated IdCuenta or trimmed code.
        if (idsPoliza.Count > 0 || codigosPadron.Count > 0)
        {
            foreach (var cuenta in (await _lector.CatalogoCompletoAsync(alias, ct)).Cuentas)
            {
                catalogo.TryAdd(cuenta.IdCuenta, cuenta);
                if (cuenta.Codigo is not null) porCodigo.TryAdd(cuenta.Codigo.Trim(), cuenta);
            }
        }

        foreach (var p in pendientes)
        {
            PrecedenteCfdi precedente;
            // Direct evidence wins outright, and padrón accounts are not merged into it.
            if (elegidos.TryGetValue(p.Cfdi.Uuid, out var elegido))
            {
                // A policy with no movements still yields a precedent that names the policy but
                // has no accounts.
                precedente = Armar(p.Cfdi.Uuid, elegido.Poliza,
                    porPoliza.GetValueOrDefault(elegido.Poliza.IdPoliza) ?? [], catalogo);
            }
            else
            {
                var padronPorRfc = p.Sentido == Emitida ? padronEmitidos : padronRecibidos;
                var cuentasPadron = CuentasDelPadron(p, padronPorRfc, porCodigo);
                if (parecidos.TryGetValue(p.Cfdi.Uuid, out var parecido))
                    precedente = ComoParecido(Armar(p.Cfdi.Uuid, parecido.Poliza,
                        porPoliza.GetValueOrDefault(parecido.Poliza.IdPoliza) ?? [], catalogo), parecido.Rfc, parecido.Poliza.Poliza, cuentasPadron);
                else
                    precedente = new PrecedenteCfdi(p.Cfdi.Uuid, null, cuentasPadron, [], false, false);
            }

            resultado[p.Cfdi.Uuid] = precedente;
            // Only these resolved pendings are cached. CFDIs where the company is not a party are
            // rebuilt on every call. An entry lives VigenciaCache from when it is set, so a policy
            // posted meanwhile is not seen until it expires.
            _cache.Set(ClaveCache(empresaId, alias, p.Cfdi.Uuid), precedente, VigenciaCache);
        }
        return resultado;
    }

    /// <summary>Pendiente con su sentido y contraparte ya resueltos.</summary>
    private sealed record Pendiente(CfdiDescargado Cfdi, string Sentido, string Contraparte);

    /// <summary>RFC parecido candidato para un pendiente: su puntaje, su fecha más reciente y los CFDIs que lo fundamentan.</summary>
    private sealed record RfcParecidoCandidato(string Rfc, decimal Puntaje, DateTime FechaMasReciente, IReadOnlyList<CandidatoCfdi> Cfdis);

    /// <summary>CFDI propio llevado en memoria como candidato.</summary>
    private sealed record CandidatoCfdi(string Uuid, string Sentido, string Contraparte, DateTime Fecha, string Tipo);

    /// <summary>Perfil de conceptos de un CFDI: importe total y el importe por ClaveProdServ.</summary>
    private sealed record PerfilConceptos(decimal Total, IReadOnlyDictionary<string, decimal> ImportePorClave);

    /// <summary>Acumulado por RFC parecido: las claves de sus conceptos y sus CFDIs.</summary>
    private sealed class AcumuladoParecido
    {
        public HashSet<string> Claves { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, CandidatoCfdi> Cfdis { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// El RFC parecido ganador para un pendiente: en orden de ranking, el primer CFDI con
    /// póliza (<paramref name="primera"/>) define el RFC y la póliza que se propaga. Null si
    /// ninguno tiene póliza.
    /// </summary>
    private static (string Rfc, PolizaCfdiConId Poliza)? ElegirParecido(
        IReadOnlyList<RfcParecidoCandidato>? ranking, IReadOnlyDictionary<string, PolizaCfdiConId> primera)
    {
        if (ranking is null) return null;
        // Ranking order decides first, then each RFC's CFDIs in their own order. The first CFDI
        // with a policy fixes both the RFC and the policy.
        foreach (var parecido in ranking)
            foreach (var candidato in parecido.Cfdis)
                if (primera.TryGetValue(candidato.Uuid, out var poliza)) return (parecido.Rfc, poliza);
        return null;
    }

    /// <summary>La primera póliza (por IdPoliza) en la que aparece cada UUID.</summary>
    private async Task<Dictionary<string, PolizaCfdiConId>> PrimeraPolizaPorUuidAsync(
        string alias, IReadOnlyList<string> uuids, CancellationToken ct)
    {
        var mapa = new Dictionary<string, PolizaCfdiConId>(StringComparer.OrdinalIgnoreCase);
        if (uuids.Count == 0) return mapa;

        // Sorting by IdPoliza before TryAdd makes the lowest IdPoliza win when a UUID appears in
        // several policies.
        foreach (var lectura in (await _lector.PolizasDeUuidsConIdAsync([alias], uuids, ct)).OrderBy(x => x.IdPoliza))
            mapa.TryAdd(lectura.Poliza.Uuid, lectura);

        return mapa;
    }

    /// <summary>Arma un <see cref="PrecedenteCfdi"/> desde los movimientos de una póliza.</summary>
    private static PrecedenteCfdi Armar(
        string uuid, PolizaCfdiConId poliza,
        IReadOnlyList<MovimientoContable> movimientos,
        IReadOnlyDictionary<int, CuentaCatalogoContable> catalogo)
    {
        var cuentasNoAsignables = new List<CuentaPrecedente>();
        var porPapel = new Dictionary<PapelContable, Dictionary<int, decimal>>();
        var infoCuenta = new Dictionary<int, CuentaCatalogoContable>();
        var segmentosPorCuenta = new Dictionary<int, HashSet<string>>();
        var tieneBanco = false;
        var importesNegativos = false;

        foreach (var m in movimientos)
        {
            // Outside the catalog there is no code, so the numeric IdCuenta stands in as the code
            // for de-duplication.
            if (!catalogo.TryGetValue(m.IdCuenta, out var cuenta))
            {
                // Cuenta fuera del catálogo: no-asignable, sin descartar a las que sí resuelven.
                AgregarSinRepetir(cuentasNoAsignables, new CuentaPrecedente(m.IdCuenta.ToString(CultureInfo.InvariantCulture), "", null, null, null, null, OrigenHistorial));
                continue;
            }

            var papel = PapelesContables.Clasificar(cuenta.CodigoAgrupador);
            if (papel == PapelContable.Otro)
            {
                // Agrupador ajeno: cuenta no-asignable con su info (no descarta al resto).
                AgregarSinRepetir(cuentasNoAsignables,
                    new CuentaPrecedente(cuenta.Codigo, cuenta.Nombre, cuenta.CodigoAgrupador, null, cuenta.MonedaSat, null, OrigenHistorial));
                continue;
            }

            if (papel == PapelContable.Banco) tieneBanco = true;
            // Negative amounts are flagged only among movements that got a role. Skipped accounts
            // do not count.
            if (m.Importe < 0) importesNegativos = true;

            infoCuenta[m.IdCuenta] = cuenta;
            var segmento = m.CodigoSegmento?.Trim();
            if (!string.IsNullOrEmpty(segmento))
            {
                if (!segmentosPorCuenta.TryGetValue(m.IdCuenta, out var segmentos))
                    segmentosPorCuenta[m.IdCuenta] = segmentos = new HashSet<string>(StringComparer.Ordinal);
                segmentos.Add(segmento);
            }
            if (!porPapel.TryGetValue(papel, out var conteo))
                porPapel[papel] = conteo = [];
            // Signed importes are summed per account within each role, so opposite movements
            // cancel. Example: account 5 with +300 and -100 nets 200, and account 7 with -250 nets
            // -250. Account 7 wins below on the absolute value, 250 > 200.
            conteo[m.IdCuenta] = conteo.GetValueOrDefault(m.IdCuenta) + m.Importe;
        }

        var cuentas = new Dictionary<PapelAsignado, CuentaPrecedente>();
        foreach (var (papel, conteo) in porPapel)
        {
            // Mayor importe absoluto; y en empate, IdCuenta menor (determinismo total).
            var gana = conteo.OrderByDescending(x => Math.Abs(x.Value)).ThenBy(x => x.Key).First();
            var cuenta = infoCuenta[gana.Key];
            // One distinct segment fills the single field and leaves the list null. Two or more
            // fill the list, sorted ordinally, and leave the single field null.
            var ordenados = segmentosPorCuenta.TryGetValue(gana.Key, out var segmentos)
                ? segmentos.OrderBy(s => s, StringComparer.Ordinal).ToList()
                : [];
            // Papel tomado de la póliza de un CFDI pasado: origen "historial".
            cuentas[new PapelAsignado(papel)] = new CuentaPrecedente(
                cuenta.Codigo, cuenta.Nombre, cuenta.CodigoAgrupador,
                ordenados.Count == 1 ? ordenados[0] : null,
                cuenta.MonedaSat,
                ordenados.Count > 1 ? ordenados : null,
                OrigenHistorial);
        }

        return new PrecedenteCfdi(uuid, poliza.Poliza, cuentas, cuentasNoAsignables, tieneBanco, importesNegativos);
    }

    /// <summary>Precedente armado desde la póliza de un RFC parecido: las cuentas que no dependen de la contraparte se marcan <see cref="OrigenParecido"/> y encima se ponen las cuentas del padrón contable (<see cref="OrigenPadron"/>).</summary>
    private static PrecedenteCfdi ComoParecido(PrecedenteCfdi armado, string rfcParecido, PolizaCfdi poliza, IReadOnlyDictionary<PapelAsignado, CuentaPrecedente> cuentasPadron)
    {
        var cuentas = new Dictionary<PapelAsignado, CuentaPrecedente>();
        foreach (var (papel, cuenta) in armado.Cuentas)
        {
            // Estos papeles no se propagan desde otro RFC.
            var noPropagable = papel.Papel is PapelContable.Proveedor or PapelContable.Acreedor or PapelContable.Cliente
                or PapelContable.ImpuestosLocales or PapelContable.DiferenciaCambiaria;
            if (noPropagable) continue;
            cuentas[papel] = cuenta with { Origen = OrigenParecido };
        }
        // Padrón accounts go in last and overwrite any propagated account in the same role.
        foreach (var (papel, cuenta) in cuentasPadron)
            cuentas[papel] = cuenta;
        // The precedent carries no policy of its own. The borrowed policy travels only inside
        // FuenteParecido, and the source's non-assignable accounts are not kept.
        return new PrecedenteCfdi(armado.Uuid, null, cuentas, [], armado.TieneBanco, armado.ImportesNegativos, new FuenteParecido(rfcParecido, poliza));
    }

    /// <summary>
    /// Mapa RFC → código de cuenta del padrón contable según el sentido (Emitida → clientes,
    /// Recibida → proveedores). Sólo entran RFC cuyos registros concuerdan en un único código
    /// no vacío (los RFC en conflicto NO se asignan). RFC vacío nunca entra.
    /// </summary>
    private static Dictionary<string, string> CodigosPorRfc(PadronContable padron, bool emitido) =>
        (emitido
            ? padron.Clientes.Where(c => c.Rfc is not null && c.CodigoCuenta is not null).Select(c => (Rfc: Norm(c.Rfc), c.CodigoCuenta!.Trim()))
            : padron.Proveedores.Where(p => p.Rfc is not null && p.CodigoCuenta is not null).Select(p => (Rfc: Norm(p.Rfc), p.CodigoCuenta!.Trim())))
        .Where(p => p.Rfc.Length > 0 && p.Item2.Length > 0)
        .GroupBy(p => p.Rfc, StringComparer.OrdinalIgnoreCase)
        .Where(g => g.Select(x => x.Item2).Distinct(StringComparer.Ordinal).Count() == 1)
        .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cuenta del padrón contable para la contraparte de un pendiente: Emitida → cliente;
    /// Recibida → acreedor si la cuenta se clasifica así, si no proveedor. Vacío si el RFC no
    /// tiene código o el código no está en el catálogo.
    /// </summary>
    private static Dictionary<PapelAsignado, CuentaPrecedente> CuentasDelPadron(
        Pendiente p, IReadOnlyDictionary<string, string> codigosPorRfc,
        IReadOnlyDictionary<string, CuentaCatalogoContable> porCodigo)
    {
        var cuentas = new Dictionary<PapelAsignado, CuentaPrecedente>();
        // Contraparte comes from Lado already trimmed and uppercased, and the map keys are
        // normalized the same way.
        if (!codigosPorRfc.TryGetValue(p.Contraparte, out var codigo)) return cuentas;
        if (!porCodigo.TryGetValue(codigo, out var cuenta)) return cuentas;

        // Emitida is always Cliente whatever the agrupador. Only Recibida looks at the
        // classification.
        var papel = p.Sentido == Emitida ? PapelContable.Cliente : PapelesContables.Clasificar(cuenta.CodigoAgrupador) == PapelContable.Acreedor ? PapelContable.Acreedor : PapelContable.Proveedor;
        cuentas[new PapelAsignado(papel)] = new CuentaPrecedente(
            cuenta.Codigo.Trim(), cuenta.Nombre, cuenta.CodigoAgrupador, null, cuenta.MonedaSat, null, OrigenPadron);
        return cuentas;
    }

    /// <summary>Válido sólo cuando son 8 dígitos exactos.</summary>
    private static bool EsClaveValida(string? clave) => clave?.Trim() is { Length: LargoClaveProdServ } c && c.All(char.IsAsciiDigit);

    private static void AgregarSinRepetir(List<CuentaPrecedente> lista, CuentaPrecedente cuenta)
    {
        // Codes are compared exactly: case-sensitive and untrimmed.
        if (!lista.Any(x => x.Codigo == cuenta.Codigo)) lista.Add(cuenta);
    }

    private static PrecedenteCfdi SinPrecedente(string uuid) =>
        new(uuid, null, new Dictionary<PapelAsignado, CuentaPrecedente>(), [], false, false);
}
