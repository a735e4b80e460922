/*
 * Exposes to the MCP consultant the accounting operations for one company: pending CFDI, the
 * catalog, banks, bank reconciliation, policy preview and TXT generation, and catalog
 * registrations for third parties. Almost every public method first picks the accounting database
 * through ResolverBaseAsync and stops early when that fails. Only once a database is chosen does
 * it call the matching service. Paged listings carry an opaque cursor tied to a fingerprint of
 * their arguments. Read failures are logged and turned into MensajeLectura, while cancellation
 * always propagates.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Contabilizacion;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Lo que el consultor MCP puede hacer para contabilizar: con la empresa del
/// usuario consulta lo pendiente, el catálogo y los bancos, concilia estados
/// de cuenta, arma la vista previa de las pólizas y deja su TXT con enlace de
/// descarga temporal, y prepara las altas de terceros en el catálogo.
/// </summary>
public sealed class FachadaContabilizacionMcp
{
    /// <summary>Tope de filas por página; lo puede bajar quien llama.</summary>
    public const int TopeFilas = 200;

    /// <summary>Lo mayor que se pide a la vez: un cierre trimestral. Para más, se parte el rango.</summary>
    public const int MaximoMeses = 3;

    /// <summary>El mensaje cuando no se puede leer la contabilidad; sin detalle del error.</summary>
    public const string MensajeLectura = "No se pudo leer la contabilidad de la empresa. Revisa su base de CONTPAQi y el permiso de lectura.";

    /// <summary>Sin nombrar a nadie: para una respuesta sin base elegida.</summary>
    private static readonly IReadOnlyDictionary<string, string> SinNombres =
        new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly AppDbContext _db;
    private readonly ResolutorBaseAnalisis _resolutor;
    private readonly ILectorContabilidad _lector;
    /// <summary>
    /// Shared with CatalogoContableEnCache so the catalog, the registration suggestions and the
    /// name dictionaries reuse the same loaded catalog of a database.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ServicioPorContabilizar _porContabilizar;
    private readonly BancosEmpresa _bancos;
    private readonly ServicioConciliacionBancaria _conciliacion;
    private readonly ServicioArmadoPolizas _armado;
    /// <summary>
    /// Used both to warn about and to exclude CFDI already included in a generated TXT, and to
    /// record each new TXT generation.
    /// </summary>
    private readonly RegistroGeneracionesPolizas _registro;
    /// <summary>
    /// Stores the generated files (policy TXT, Excel of payments without a movement) and returns
    /// the temporary link and its expiry.
    /// </summary>
    private readonly EnlacesTxtPolizas _enlaces;
    /// <summary>
    /// Injected clock: supplies the default year for base resolution, the date in file names and
    /// the UTC moment used when querying previous generations.
    /// </summary>
    private readonly TimeProvider _reloj;
    private readonly ILogger<FachadaContabilizacionMcp> _logger;
    private readonly ServicioAltasCatalogos _altas;
    private readonly PrecedentesContables _precedentes;

    public FachadaContabilizacionMcp(
        AppDbContext db,
        ResolutorBaseAnalisis resolutor,
        ILectorContabilidad lector,
        IMemoryCache cache,
        ServicioPorContabilizar porContabilizar,
        BancosEmpresa bancos,
        ServicioConciliacionBancaria conciliacion,
        ServicioArmadoPolizas armado,
        RegistroGeneracionesPolizas registro,
        EnlacesTxtPolizas enlaces,
        TimeProvider reloj,
        ILogger<FachadaContabilizacionMcp> logger,
        ServicioAltasCatalogos altas,
        PrecedentesContables precedentes)
    {
        _db = db;
        _resolutor = resolutor;
        _lector = lector;
        _cache = cache;
        _porContabilizar = porContabilizar;
        _bancos = bancos;
        _conciliacion = conciliacion;
        _armado = armado;
        _registro = registro;
        _enlaces = enlaces;
        _reloj = reloj;
        _logger = logger;
        _altas = altas;
        _precedentes = precedentes;
    }

    /// <summary>La empresa del usuario, vía la misma regla de acceso que el resto de las fachadas del MCP; o null si no le pertenece.</summary>
    public async Task<Empresa?> EmpresaAsync(int? usuarioId, int empresaId, CancellationToken ct)
    {
        // Access is checked before any query, so a company that does not belong to the user gives
        // the same null as one that does not exist.
        if (!await new AccesoEmpresas(_db, usuarioId).PuedeAsync(empresaId, ct))
        {
            return null;
        }
        // Read without tracking; the company is only read and passed to the other methods.
        return await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
    }

    /// <summary>Elige la contabilidad de la que se van a sacar los datos; si no se puede leer, devuelve el error de lectura.</summary>
    public async Task<ResolucionBaseMcp> ResolverBaseAsync(Empresa empresa, string? baseSolicitada, IReadOnlyList<int> anios, CancellationToken ct)
    {
        try
        {
            // The resolver's result is copied into the MCP shape; whether a database was chosen is
            // read later through the result's Ok.
            return Traducir(await _resolutor.ResolverAsync(empresa, baseSolicitada, anios, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo elegir la contabilidad de la empresa {EmpresaId}", empresa.Id);
            // No alias and empty lists of candidate databases and notices; the exception detail
            // stays in the log, not in the reply.
            return new ResolucionBaseMcp(null, EstadoEstadosFinancieros.ErrorLectura, MensajeLectura, [], []);
        }
    }

    /// <summary>Lo que falta contabilizar en los meses indicados, paginado con cursor; con incluirGenerados también lo que ya va en un TXT generado.</summary>
    public async Task<PorContabilizarMcp> PorContabilizarAsync(
        Empresa empresa, string? baseSolicitada, int anio, int mesDesde, int anioHasta, int mesHasta,
        bool incluirGenerados, string? cursor, int limite, CancellationToken ct)
    {
        // Validation comes before any database work, so an invalid range returns at once with the
        // company's own policy and no resolution.
        var error = ValidarRango(anio, mesDesde, anioHasta, mesHasta);
        if (error is not null)
        {
            return new PorContabilizarMcp(null, error, 0, [], [], empresa.PoliticaContabilizacion, [], null);
        }
        var desde = new DateOnly(anio, mesDesde, 1);
        // The end date is the last day of the final month: February 2024 gives 2024-02-29.
        var hasta = new DateOnly(anioHasta, mesHasta, DateTime.DaysInMonth(anioHasta, mesHasta));
        // For a range within a single year only that year is passed; for a range crossing years,
        // both are passed.
        var baseRes = await ResolverBaseAsync(empresa, baseSolicitada, Distintos(anio, anioHasta), ct);
        if (!baseRes.Ok)
        {
            return new PorContabilizarMcp(
                baseRes, null, 0, [], [], empresa.PoliticaContabilizacion, [], null);
        }
        var @base = baseRes.Alias!;
        // The fingerprint is the first 16 hex characters of a SHA-256 over the parts joined with
        // '|'. Because it includes incluirGenerados and both dates, a cursor issued for one
        // combination yields a different fingerprint under another.
        var huella = Huella("por_contabilizar", empresa.Id, @base,
            desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), incluirGenerados);
        // Without a cursor the listing starts at row 0; with one, the position comes from the
        // cursor checked against this fingerprint.
        var posicion = cursor is null ? 0 : CursorAnalisisMcp.Leer(cursor, huella);
        // The page size is clamped: 0 becomes 1 and 500 becomes TopeFilas (200).
        var tope = Math.Clamp(limite, 1, TopeFilas);
        try
        {
            var pagina = await _porContabilizar.ListarAsync(
                empresa, @base, desde, hasta, posicion, tope, incluirGenerados, ct);
            // Next cursor: position 200, 200 rows received and 450 in total give 400; from 400
            // only 50 arrive, 450 is not less than 450, and there is no further cursor.
            var siguiente = posicion + pagina.Cfdis.Count < pagina.Total
                ? CursorAnalisisMcp.Escribir(posicion + pagina.Cfdis.Count, huella)
                : null;
            return new PorContabilizarMcp(
                baseRes, null, pagina.Total, pagina.Cfdis, pagina.YaGenerados, pagina.Politica, pagina.Avisos, siguiente);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo listar lo pendiente de contabilizar de la empresa {EmpresaId}", empresa.Id);
            return new PorContabilizarMcp(
                baseRes, MensajeLectura, 0, [], [], empresa.PoliticaContabilizacion, [], null);
        }
    }

    /// <summary>Cuentas afectables y vigentes del catálogo de una contabilidad, filtradas por texto y código agrupador y paginadas con cursor.</summary>
    public async Task<CatalogoMcp> CatalogoAsync(
        Empresa empresa, string? baseSolicitada, string? buscar, string? agrupador,
        string? cursor, int limite, CancellationToken ct)
    {
        // Without a date range, the database is resolved for the current local year.
        var baseRes = await ResolverBaseAsync(empresa, baseSolicitada, [_reloj.GetLocalNow().Year], ct);
        if (!baseRes.Ok)
        {
            return new CatalogoMcp(baseRes, 0, [], null, null);
        }
        var @base = baseRes.Alias!;
        // The search text is normalized as for the catalog fields: "Bancos Méx" becomes "bancos
        // mex", so the ordinal comparison ignores case and accents.
        var texto = string.IsNullOrWhiteSpace(buscar) ? null : QuitarAcentos(buscar);
        // The grouping code only needs to be a prefix, case-insensitive: "102" matches "102.01".
        var grupo = string.IsNullOrWhiteSpace(agrupador) ? null : agrupador.Trim();
        var huella = Huella("catalogo", empresa.Id, @base, texto ?? "", grupo ?? "");
        var posicion = cursor is null ? 0 : CursorAnalisisMcp.Leer(cursor, huella);
        var tope = Math.Clamp(limite, 1, TopeFilas);
        try
        {
            // The whole catalog is filtered in memory on each call. The total is counted before
            // paging, so the cursor and the total agree for the same arguments.
            var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, @base, ct);
            // Only postable accounts that have not been deactivated; an account without a grouping
            // code never passes a grouping filter.
            var filas = catalogo.Cuentas
                .Where(c => c.Afectable && !c.EsBaja)
                .Where(c => texto is null
                    || QuitarAcentos(c.Codigo).Contains(texto, StringComparison.Ordinal)
                    || QuitarAcentos(c.Nombre).Contains(texto, StringComparison.Ordinal))
                .Where(c => grupo is null
                    || (c.CodigoAgrupador?.StartsWith(grupo, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(c => ConsultaContable.NormalizarCodigo(c.Codigo), StringComparer.Ordinal)
                .ToList();
            var pagina = filas.Skip(posicion).Take(tope)
                .Select(c => new CuentaCatalogoMcp(c.Codigo, c.Nombre, c.CodigoAgrupador, c.MonedaSat,
                    PapelesContables.Clasificar(c.CodigoAgrupador)))
                .ToList();
            var siguiente = posicion + pagina.Count < filas.Count
                ? CursorAnalisisMcp.Escribir(posicion + pagina.Count, huella)
                : null;
            return new CatalogoMcp(baseRes, filas.Count, pagina, siguiente, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer el catálogo de la empresa {EmpresaId}", empresa.Id);
            return new CatalogoMcp(baseRes, 0, [], null, MensajeLectura);
        }
    }

    /// <summary>Bancos de una contabilidad que se pueden elegir en una póliza.</summary>
    public async Task<BancosMcp> BancosAsync(Empresa empresa, string? baseSolicitada, CancellationToken ct)
    {
        // As in the catalog, the database is chosen for the current year.
        var baseRes = await ResolverBaseAsync(empresa, baseSolicitada, [_reloj.GetLocalNow().Year], ct);
        if (!baseRes.Ok)
        {
            return new BancosMcp(baseRes, []);
        }
        try
        {
            var resultado = await _bancos.ObtenerAsync(empresa, baseRes.Alias!, ct);
            return new BancosMcp(baseRes, resultado.Cuentas);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer los bancos de la empresa {EmpresaId}", empresa.Id);
            // A read failure returns an empty list without a message, unlike the other methods.
            return new BancosMcp(baseRes, []);
        }
    }

    /// <summary>Conciliación de un estado de cuenta ya convertido a movimientos contra la base de la empresa. El Excel de los pagos sin movimiento se deja para descargar y el MCP devuelve su enlace.</summary>
    public async Task<ConciliacionMcp> ConciliarAsync(
        Empresa empresa,
        int usuarioId,
        string? baseSolicitada,
        EstadoCuentaExtraido estado,
        IReadOnlyDictionary<int, DecisionConciliacion>? decisiones,
        CancellationToken ct)
    {
        // The database is resolved for the statement's year.
        var baseRes = await ResolverBaseAsync(empresa, baseSolicitada, [estado.Anio], ct);
        if (!baseRes.Ok)
        {
            return new ConciliacionMcp(baseRes, null, null, null, null, null);
        }
        try
        {
            var resultado = await _conciliacion.ConciliarAsync(empresa, usuarioId, baseRes.Alias!, estado, decisiones, ct);
            // The Excel is generated inside the same try. If generating or saving it throws, the
            // reply carries MensajeLectura and no reconciliation result.
            var (enlace, vence, nombre) = GuardarPagosSinMovimiento(empresa, usuarioId, estado, resultado);
            return new ConciliacionMcp(baseRes, null, resultado, enlace, vence, nombre);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo conciliar el estado de cuenta de la empresa {EmpresaId}", empresa.Id);
            return new ConciliacionMcp(baseRes, MensajeLectura, null, null, null, null);
        }
    }

    /// <summary>El Excel con los pagos que quedaron sin movimiento, descargable con el mismo enlace temporal que las pólizas. Todo null si no hay ninguno.</summary>
    private (string? Enlace, DateTime? Vence, string? Nombre) GuardarPagosSinMovimiento(
        Empresa empresa, int usuarioId, EstadoCuentaExtraido estado, ResultadoServicioConciliacion resultado)
    {
        // No reconciliation or an empty list of payments without a movement means there is no
        // file: all three values are null.
        var faltantes = resultado.Conciliacion?.PagosSinMovimiento;
        if (faltantes is null || faltantes.Count == 0)
        {
            return (null, null, null);
        }
        // Characters not valid in a file name are removed from the account code so the name can be
        // saved and downloaded.
        var cuenta = new string(resultado.CodigoCuenta.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        // Account "102-01", year 2024, month 3 give "pagos-sin-movimiento-102-01-2024-03.xlsx".
        var nombre = $"pagos-sin-movimiento-{cuenta}-{estado.Anio:0000}-{estado.Mes:00}.xlsx";
        var bytes = ExcelPagosSinMovimiento.Generar(resultado.CodigoCuenta, estado.Anio, estado.Mes, resultado.Moneda ?? "", faltantes);
        // The MIME type is the standard one for xlsx workbooks.
        var (enlace, vence) = _enlaces.Guardar(usuarioId, empresa.Id, nombre, bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        return (enlace, vence, nombre);
    }

    /// <summary>Arma la vista previa de las pólizas y avisa de los CFDI que ya van en un TXT generado.</summary>
    public async Task<ResultadoPolizasMcp> VistaPreviaAsync(Empresa empresa, int usuarioId, PeticionPolizas peticion, CancellationToken ct)
    {
        // In preview, previously generated CFDI are not excluded (generar false), so the policies
        // arrive complete.
        var conjunto = await ArmarAsync(empresa, peticion, false, false, ct);
        // If the request belongs to another company, ArmarAsync already carries the error and the
        // history is not queried.
        if (peticion.EmpresaId != empresa.Id)
        {
            return Mapear(conjunto);
        }
        // With incluirGenerados true nothing is excluded here; the query only reports which CFDI
        // already appear in a TXT so they can be warned about.
        var exclusion = await _registro.ExcluirYaGeneradosAsync(empresa.Id, UuidsDe(peticion.Polizas), incluirGenerados: true, _reloj.GetUtcNow().UtcDateTime, ct);
        var avisos = exclusion.YaGenerados
            .Select(g => $"El CFDI {g.Uuid} ya va en un TXT generado el {g.FechaUtc.ToLocalTime():dd/MM/yyyy}; al generar se omitirá salvo con incluir_generados.")
            .ToList();
        // The warnings are appended after the ones from assembly without altering the policies.
        return Mapear(conjunto with { Avisos = [.. conjunto.Avisos, .. avisos] });
    }

    /// <summary>Arma las pólizas y deja el TXT para descargar, registrado y con enlace temporal; empresa y usuario salen de la sesión, no de los argumentos del consultor.</summary>
    public async Task<ResultadoGeneracionTxtMcp> GenerarTxtAsync(Empresa empresa, int usuarioId, PeticionPolizas peticion, bool incluirGenerados, CancellationToken ct)
    {
        // Here generar is true, so without incluirGenerados the policies with CFDI already in a
        // TXT end up among the rejected ones.
        var conjunto = await ArmarAsync(empresa, peticion, true, incluirGenerados, ct);
        var vista = Mapear(conjunto);
        // Without assembled policies, or without a chosen database (other company, resolution
        // error), no file is written, nothing is recorded and the reply has no link.
        if (conjunto.Polizas.Count == 0 || conjunto.Base?.Alias is not { } @base)
        {
            return Generacion(vista, null, null, null);
        }
        var ahora = _reloj.GetLocalNow().DateTime;
        // RFC ABC010101XYZ at 2024-03-05 14:07 local time gives
        // "polizas-ABC010101XYZ-20240305-1407.txt".
        var nombre = $"polizas-{empresa.Rfc}-{ahora:yyyyMMdd-HHmm}.txt";
        var bytes = EscritorTxtPolizasContpaqi.Escribir(conjunto.Polizas);
        // The generation is recorded with all UUIDs of the assembled policies before the link is
        // created. Those UUIDs then count as already generated in later calls.
        await _registro.RegistrarAsync(empresa.Id, usuarioId, @base, conjunto.Polizas.Count, conjunto.Rechazadas.Count,
            conjunto.Polizas.SelectMany(p => p.Uuids), ct);
        // The TXT is declared as windows-1252 text.
        var (enlace, vence) = _enlaces.Guardar(usuarioId, empresa.Id, nombre, bytes, "text/plain; charset=windows-1252");
        return Generacion(vista, enlace, vence, nombre);
    }

    /// <summary>
    /// Shared by preview and generation: resolves the database, removes what was already generated
    /// when applicable, fills in bank and date from the reconciliation, and only then calls the
    /// assembly service.
    /// </summary>
    private async Task<Armado> ArmarAsync(Empresa empresa, PeticionPolizas peticion, bool generar, bool incluirGenerados, CancellationToken ct)
    {
        if (peticion.EmpresaId != empresa.Id)
        {
            return new Armado(null, "La petición es de otra empresa: revisa la empresa que pediste.", [], [], []);
        }
        // The database is resolved for the years of the dated policies; if none has a date, the
        // current year is used.
        var anios = peticion.Polizas
            .Where(p => p.Fecha is not null)
            .Select(p => p.Fecha!.Value.Year).Distinct().ToList();
        if (anios.Count == 0)
        {
            anios.Add(_reloj.GetLocalNow().Year);
        }
        var baseRes = await ResolverBaseAsync(empresa, peticion.Base, anios, ct);
        if (!baseRes.Ok)
        {
            return new Armado(baseRes, null, [], [], []);
        }
        var rechazos = new List<PolizaRechazada>();
        var polizas = peticion.Polizas.ToList();
        // The history of generations only removes policies when generating without
        // incluirGenerados.
        if (generar && !incluirGenerados)
        {
            var aGenerar = await _registro.ExcluirYaGeneradosAsync(empresa.Id, UuidsDe(polizas), incluirGenerados: false, _reloj.GetUtcNow().UtcDateTime, ct);
            polizas = QuitarYaGeneradas(aGenerar, polizas, rechazos);
        }
        // The fill-in uses the policies that survived the exclusion; its warnings go into every
        // later reply.
        var (completas, avisos) = await CompletarDesdeConciliacionAsync(empresa.Id, baseRes.Alias!, polizas, ct);
        // If nothing is left, the assembly service is not called and the reply keeps the rejected
        // policies and warnings so far.
        if (completas.Count == 0)
        {
            return new Armado(baseRes, null, [], rechazos, avisos);
        }
        try
        {
            // The service receives the alias already resolved, not the requested one, and the
            // policies already completed.
            var resultado = await _armado.ArmarAsync(peticion with { Base = baseRes.Alias, Polizas = completas }, ct);
            // The rejections from exclusion come first, followed by those from the service.
            rechazos.AddRange(resultado.Rechazadas);
            return new Armado(baseRes, null, resultado.Polizas, rechazos, avisos);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron armar las pólizas de la empresa {EmpresaId}", empresa.Id);
            // On failure the rejected policies and warnings collected before the call are kept.
            return new Armado(baseRes, MensajeLectura, [], rechazos, avisos);
        }
    }

    /// <summary>Quita del lote las pólizas con algún CFDI que ya va en un TXT generado; las quitadas pasan a las rechazadas con el motivo.</summary>
    private static List<PeticionPoliza> QuitarYaGeneradas(ResultadoExclusionGeneraciones exclusion,
        List<PeticionPoliza> polizas, List<PolizaRechazada> rechazos)
    {
        // With nothing excluded, the same list is returned unchanged.
        if (exclusion.Excluidos.Count == 0)
        {
            return polizas;
        }
        var porUuid = new Dictionary<string, GeneracionPrevia>(StringComparer.Ordinal);
        foreach (var e in exclusion.Excluidos)
        {
            // UUIDs are normalized (trimmed, uppercase) on both sides; if one repeats, the first
            // previous generation is kept.
            porUuid.TryAdd(Norm(e.Uuid), e);
        }
        var resto = new List<PeticionPoliza>();
        foreach (var p in polizas)
        {
            // One CFDI already generated is enough to remove the whole policy; the date in the
            // reason is that of its first UUID found.
            var previa = p.Uuids.Select(u => porUuid.GetValueOrDefault(Norm(u))).FirstOrDefault(x => x is not null);
            if (previa is null)
            {
                resto.Add(p);
                continue;
            }
            // The rejection carries the policy's UUIDs and an empty list as its third field.
            rechazos.Add(new PolizaRechazada(p.Uuids,
                $"ya va en un TXT generado el {previa.FechaUtc.ToLocalTime():dd/MM/yyyy}; usa incluir_generados si quieres repetirlo", []));
        }
        return resto;
    }

    /// <summary>Completa el banco y la fecha de las pólizas que no los traen con el movimiento con el que se conciliaron sus CFDI; si la conciliación es parcial o no coincide, la póliza va como viene, con un aviso.</summary>
    private async Task<(List<PeticionPoliza> Polizas, List<string> Avisos)> CompletarDesdeConciliacionAsync(
        int empresaId, string alias, IReadOnlyList<PeticionPoliza> polizas, CancellationToken ct)
    {
        var avisos = new List<string>();
        // Only policies missing a bank or a date contribute UUIDs; if none is missing anything,
        // the reconciliation is not queried.
        var uuids = polizas.Where(p => p.CodigoBanco is null || p.Fecha is null).SelectMany(p => p.Uuids).ToList();
        if (uuids.Count == 0)
        {
            return (polizas.ToList(), avisos);
        }
        var conciliados = await _conciliacion.ConciliadosPorUuidAsync(empresaId, alias, uuids, ct);
        var salida = new List<PeticionPoliza>();
        foreach (var p in polizas)
        {
            // A policy that already has both bank and date is not touched.
            if (p.CodigoBanco is not null && p.Fecha is not null)
            {
                salida.Add(p);
                continue;
            }
            // One lookup per UUID of the policy, keyed by the normalized UUID; a policy without
            // UUIDs yields an empty list and falls into the first case.
            var donde = p.Uuids.Select(u => conciliados.GetValueOrDefault(Norm(u))).ToList();
            if (donde.All(d => d is null))
            {
                // Ninguno conciliado: va como viene.
                salida.Add(p);
            }
            else if (donde.Any(d => d is null))
            {
                // Se conciliaron unas y otras no: sin movimiento único no se va a completar.
                avisos.Add($"La póliza de {string.Join(", ", p.Uuids)} está conciliada solo en parte; no se completa su cuenta ni su fecha.");
                salida.Add(p);
            }
            else
            {
                // Accounts are compared case-insensitively; two distinct accounts or dates among
                // the UUIDs mean there is no single movement.
                var cuentas = donde.Select(d => d!.CodigoCuenta).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var fechas = donde.Select(d => d!.Fecha).Distinct().ToList();
                if (cuentas.Count > 1 || fechas.Count > 1)
                {
                    avisos.Add($"Los CFDI de la póliza {string.Join(", ", p.Uuids)} están conciliados con cuentas o fechas distintas; no se completa la póliza.");
                    salida.Add(p);
                }
                else
                {
                    // Only the missing field is filled: a bank already given is kept and only the
                    // date is taken, which starts at midnight.
                    salida.Add(p with { CodigoBanco = p.CodigoBanco ?? cuentas[0], Fecha = p.Fecha ?? fechas[0].ToDateTime(TimeOnly.MinValue) });
                }
            }
        }
        return (salida, avisos);
    }

    /// <summary>
    /// Turns the internal result into the MCP shape, copying each policy and its movements.
    /// </summary>
    private static ResultadoPolizasMcp Mapear(Armado conjunto)
    {
        var polizas = conjunto.Polizas
            .Select(p => new PolizaMcp(
                p.Fecha, p.TipoPoliza, p.Concepto, p.Forma, p.CodigoBanco, p.Uuids,
                [.. p.Movimientos.Select(m => new MovimientoPolizaMcp(
                    m.CodigoCuenta, m.Papel, m.Cargo, m.Importe, m.ImporteME, m.Referencia, m.Concepto, m.Segmento, m.UuidsAsociados))],
                p.Faltantes, p.Departamentos))
            .ToList();
        var movimientos = conjunto.Polizas.SelectMany(p => p.Movimientos).ToList();
        // Totals: the number of policies and rejections, distinct UUIDs case-insensitively, and
        // the sums of debit and credit amounts. With 100 in debits and 100 in credits both totals
        // are 100.
        var totales = new TotalesPolizasMcp(
            polizas.Count,
            conjunto.Rechazadas.Count,
            conjunto.Polizas.SelectMany(p => p.Uuids).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            movimientos.Where(m => m.Cargo).Sum(m => m.Importe),
            movimientos.Where(m => !m.Cargo).Sum(m => m.Importe));
        return new ResultadoPolizasMcp(conjunto.Base, conjunto.Mensaje, polizas, conjunto.Rechazadas, totales, conjunto.Avisos);
    }

    private static ResultadoGeneracionTxtMcp Generacion(ResultadoPolizasMcp vista, string? token, DateTime? vence, string? nombre)
    {
        // The reply is the same as the preview plus the link, its expiry and the file name, all
        // null when nothing was generated.
        return new ResultadoGeneracionTxtMcp(vista.Base, vista.Mensaje, vista.Polizas, vista.Rechazadas, vista.Totales, vista.Avisos, token, vence, nombre);
    }

    /// <summary>Terceros del rango por dar de alta y las cuentas superiores para colgarlos. A los que van en el paso de cuentas se les sugiere la superior de un tercero parecido; si hay sugerencias, la página se vuelve a pedir con ellas.</summary>
    public async Task<AltasPorHacerMcp> AltasPorHacerAsync(Empresa empresa, string? baseSolicitada, DateOnly desde, DateOnly hasta, string? cursor, int limite, CancellationToken ct)
    {
        // The database is resolved for the years of the start and end dates.
        var baseRes = await ResolverBaseAsync(empresa, baseSolicitada, Distintos(desde.Year, hasta.Year), ct);
        if (!baseRes.Ok)
        {
            return new AltasPorHacerMcp(baseRes, null, 0, [], [], [], [], null, SinNombres);
        }
        var @base = baseRes.Alias!;
        // The fingerprint covers the database and the dates; the suggestions are not part of it.
        var huella = Huella("altas_por_hacer", empresa.Id, @base,
            desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var posicion = cursor is null ? 0 : CursorAnalisisMcp.Leer(cursor, huella);
        var tope = Math.Clamp(limite, 1, TopeFilas);
        try
        {
            // The first call brings the page without suggestions, to learn which third parties are
            // in the accounts step.
            var primera = await _altas.ListarAsync(
                empresa, @base, desde, hasta, posicion, tope, null, ct);
            // Suggestions are only looked for among the RFC of this page in the accounts step.
            var porSuperior = await MapaParecidosAsync(empresa, @base,
                primera.Terceros.Where(t => t.Paso == "cuentas").Select(t => t.Rfc), ct);
            // With no suggestions the first page is reused; with suggestions it is requested again
            // with the same position and limit. The total and the cursor come from that second
            // call.
            var altas = porSuperior.Count == 0
                ? primera
                : await _altas.ListarAsync(empresa, @base, desde, hasta, posicion, tope, porSuperior, ct);
            var siguiente = posicion + altas.Terceros.Count < altas.Total
                ? CursorAnalisisMcp.Escribir(posicion + altas.Terceros.Count, huella)
                : null;
            return new AltasPorHacerMcp(
                baseRes, null, altas.Total, altas.Terceros, altas.MenuProveedores, altas.MenuClientes, altas.Avisos, siguiente,
                await NombresAsync(@base, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron listar las altas por hacer de la empresa {EmpresaId}", empresa.Id);
            return new AltasPorHacerMcp(baseRes, MensajeLectura, 0, [], [], [], [], null, SinNombres);
        }
    }

    /// <summary>Vista previa de un alta, sin escribir nada; el nombre que se muestra de cada cuenta sale del catálogo de la misma contabilidad.</summary>
    public async Task<AltasMcp> VistaPreviaAltasAsync(Empresa empresa, PeticionAltas peticion, CancellationToken ct)
    {
        // User 0: in preview nothing is written, so no user is needed.
        return await ProcesarAltasAsync(empresa, peticion, false, 0, ct);
    }

    /// <summary>Genera el alta en la contabilidad elegida; empresa y usuario salen de la sesión, no de los argumentos del consultor.</summary>
    public async Task<AltasMcp> GenerarAltasAsync(Empresa empresa, int usuarioId, PeticionAltas peticion, CancellationToken ct)
    {
        // Same path as the preview but writing; the user comes from the session.
        return await ProcesarAltasAsync(empresa, peticion, true, usuarioId, ct);
    }

    private async Task<AltasMcp> ProcesarAltasAsync(Empresa empresa, PeticionAltas peticion, bool generar, int usuarioId, CancellationToken ct)
    {
        // A request for another company stops before resolving any database.
        if (peticion.EmpresaId != empresa.Id)
        {
            return new AltasMcp(null, "La petición es de otra empresa: revisa la empresa que pediste.", null, SinNombres);
        }
        // The database is resolved for the current year, starting from the requested one.
        var baseRes = await ResolverBaseAsync(empresa, peticion.Base, [_reloj.GetLocalNow().Year], ct);
        if (!baseRes.Ok)
        {
            return new AltasMcp(baseRes, null, null, SinNombres);
        }
        var @alias = baseRes.Alias!;
        try
        {
            // Only in the accounts step, and only for third parties without an existing account,
            // is a parent account suggested; in other steps no map is passed.
            IReadOnlyDictionary<string, string>? porSuperior = peticion.Paso == "cuentas"
                ? await MapaParecidosAsync(empresa, @alias,
                    peticion.Terceros.Where(t => string.IsNullOrWhiteSpace(t.CuentaExistente)).Select(t => t.Rfc), ct)
                : null;
            // The service receives the resolved alias instead of the one requested.
            var armadura = peticion with { Base = @alias };
            var resultado = generar
                ? await _altas.GenerarAsync(empresa, @alias, armadura, usuarioId, porSuperior, ct)
                : await _altas.VistaPreviaAsync(empresa, @alias, armadura, porSuperior, ct);
            return new AltasMcp(baseRes, null, resultado, await NombresAsync(@alias, ct));
        }
        catch (ArgumentException ex)
        {
            // El " (Parameter ...)" que .NET añade al final del mensaje es ruido
            // para quien lee la respuesta del MCP.
            var mensaje = ex.Message;
            // "Falta la cuenta (Parameter 'x')" becomes "Falta la cuenta". With the marker at
            // position 0 or absent, the message stays whole.
            var corte = mensaje.IndexOf(" (Parameter", StringComparison.Ordinal);
            return new AltasMcp(baseRes, corte > 0 ? mensaje[..corte] : mensaje, null, SinNombres);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudieron armar las altas de la empresa {EmpresaId}", empresa.Id);
            return new AltasMcp(baseRes, MensajeLectura, null, SinNombres);
        }
    }

    /// <summary>Los RFC cuyos CFDI de la empresa no tienen todavía ninguna póliza en la contabilidad, o que no tienen CFDI: solo a esos se les busca un parecido.</summary>
    private async Task<List<string>> SinHistorialPropioAsync(
        Empresa empresa, string @alias, List<string> rfcs, CancellationToken ct)
    {
        // The company's active CFDI where an RFC from the list appears as issuer or receiver.
        var pares = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                && (rfcs.Contains(c.RfcEmisor) || rfcs.Contains(c.RfcReceptor)))
            .Select(c => new { c.Uuid, c.RfcEmisor, c.RfcReceptor })
            .ToListAsync(ct);
        var rfcEmpresa = Norm(empresa.Rfc);
        var conUuids = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var par in pares)
        {
            // The counterpart is the party that is not the company; if the company issued it, it
            // is the receiver.
            var otro = Norm(par.RfcEmisor) == rfcEmpresa ? Norm(par.RfcReceptor) : Norm(par.RfcEmisor);
            // The counterpart must be on the list, even if the query brought the CFDI because of
            // the other party.
            if (!rfcs.Contains(otro))
            {
                continue;
            }
            if (!conUuids.TryGetValue(otro, out var uuids))
            {
                conUuids[otro] = uuids = [];
            }
            uuids.Add(par.Uuid);
        }
        var todos = conUuids.Values.SelectMany(u => u).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Without any CFDI the reader is not queried and no UUID has a policy.
        var conPoliza = todos.Count == 0
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : (await _lector.PolizasDeUuidsConIdAsync([@alias], todos, ct))
                .Select(p => p.Poliza.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An RFC stays if it has no CFDI or if none of its CFDI has a policy. With three CFDI and
        // one of them posted, it drops out.
        return [.. rfcs.Where(r => !conUuids.TryGetValue(r, out var uuids) || uuids.All(u => !conPoliza.Contains(u)))];
    }

    /// <summary>La cuenta superior que se sugiere a cada RFC sin historial propio: la superior de la cuenta que el padrón da al RFC parecido según los precedentes.</summary>
    private async Task<IReadOnlyDictionary<string, string>> MapaParecidosAsync(Empresa empresa, string @alias, IEnumerable<string> rfcs, CancellationToken ct)
    {
        // RFC are normalized, empty ones dropped and duplicates removed; with none left, or none
        // without history, it returns an empty map without reading the register or the catalog.
        var buscados = rfcs.Select(Norm).Where(r => r.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var mapa = new Dictionary<string, string>(StringComparer.Ordinal);
        if (buscados.Count == 0)
        {
            return mapa;
        }
        var sinHistorial = await SinHistorialPropioAsync(empresa, @alias, buscados, ct);
        if (sinHistorial.Count == 0)
        {
            return mapa;
        }
        var padron = await _lector.PadronContableAsync(@alias, ct);
        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, @alias, ct);
        // Indexes by id and by code keep the first account when one repeats.
        var porId = catalogo.Cuentas.GroupBy(c => c.IdCuenta).ToDictionary(g => g.Key, g => g.First());
        var porCodigo = catalogo.Cuentas.GroupBy(c => c.Codigo, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var cuentaDeRfc = new Dictionary<string, string>(StringComparer.Ordinal);
        // Suppliers are loaded before customers and TryAdd keeps the first one, so for an RFC that
        // is both, the supplier account wins.
        foreach (var proveedor in padron.Proveedores.Where(p => p.Rfc is not null && p.CodigoCuenta is not null))
        {
            cuentaDeRfc.TryAdd(Norm(proveedor.Rfc), proveedor.CodigoCuenta!.Trim());
        }
        foreach (var cliente in padron.Clientes.Where(c => c.Rfc is not null && c.CodigoCuenta is not null))
        {
            cuentaDeRfc.TryAdd(Norm(cliente.Rfc), cliente.CodigoCuenta!.Trim());
        }
        // One query for a similar RFC per RFC without history, run one after another.
        foreach (var rfc in sinHistorial)
        {
            var parecido = await _precedentes.ParecidoDeRfcAsync(empresa.Id, @alias, rfc, ct);
            // Chain: RFC without history to similar RFC, to its account code in the register, to
            // that catalog account, to its parent account by id. Any missing link leaves the RFC
            // without a suggestion.
            if (parecido is not null
                && cuentaDeRfc.TryGetValue(Norm(parecido.RfcParecido), out var codigo)
                && porCodigo.TryGetValue(codigo, out var cuenta)
                && cuenta.IdCuentaSuperior is { } idSuperior
                && porId.TryGetValue(idSuperior, out var superior))
            {
                // The suggestion is the parent account's code, keyed by the normalized RFC.
                mapa[rfc] = superior.Codigo;
            }
        }
        return mapa;
    }

    private async Task<IReadOnlyDictionary<string, string>> NombresAsync(string @alias, CancellationToken ct)
    {
        // With repeated codes, the name of the first account of each code is kept.
        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, @alias, ct);
        return catalogo.Cuentas.GroupBy(c => c.Codigo).ToDictionary(g => g.Key, g => g.First().Nombre, StringComparer.Ordinal);
    }

    private static ResolucionBaseMcp Traducir(ResolucionBaseContable r) =>
        new(r.Alias, r.Estado, r.Mensaje, r.BasesParaElegir, r.Avisos);

    /// <summary>Meses 1 a 12, años válidos, el mes inicial no posterior al final y no más de MaximoMeses.</summary>
    private static string? ValidarRango(int anio, int mesDesde, int anioHasta, int mesHasta)
    {
        // Months outside 1 to 12, or years outside 1 to 9999, which DateOnly would reject, are
        // refused.
        if (mesDesde is < 1 or > 12 || mesHasta is < 1 or > 12 || anio is < 1 or > 9999 || anioHasta is < 1 or > 9999)
        {
            return "Indica meses entre 1 y 12 y años válidos.";
        }
        // Each month is compared as year times 12 plus month: November 2024 is 24299 and January
        // 2025 is 24301.
        if (anioHasta * 12 + mesHasta < anio * 12 + mesDesde)
        {
            return "El mes inicial no puede ser posterior al mes final. Revisa el rango.";
        }
        // Months are counted inclusively: November 2024 to January 2025 is 12 + 1 - 11 + 1 = 3 and
        // passes; up to February it would be 4 and is rejected.
        if ((anioHasta - anio) * 12 + mesHasta - mesDesde + 1 > MaximoMeses)
        {
            return $"Pide como máximo {MaximoMeses} meses a la vez; parte el rango.";
        }
        return null;
    }

    /// <summary>
    /// Avoids passing the same year twice when the range does not cross a year.
    /// </summary>
    private static List<int> Distintos(int a, int b) => a == b ? [a] : [a, b];

    private static List<string> UuidsDe(IEnumerable<PeticionPoliza> polizas) =>
        polizas.SelectMany(p => p.Uuids).ToList();

    /// <summary>
    /// Null becomes empty; " abc " becomes "ABC".
    /// </summary>
    private static string Norm(string? valor) => (valor ?? string.Empty).Trim().ToUpperInvariant();

    private static string QuitarAcentos(string texto)
    {
        var salida = new StringBuilder();
        // FormD separates each letter from its accent, which is a non-spacing mark and is dropped:
        // "é" leaves "e".
        foreach (var car in texto.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(car) != UnicodeCategory.NonSpacingMark)
            {
                salida.Append(car);
            }
        }
        // The result is recomposed, trimmed and lowercased: " Méxi " gives "mexi".
        return salida.ToString().Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
    }

    /// <summary>Huella de los argumentos de la consulta, para que un cursor solo valga con los mismos argumentos.</summary>
    private static string Huella(params object?[] partes) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join('|', partes.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture) ?? "")))))[..16];

    /// <summary>
    /// Internal result of assembly: a null database with a message for another company, or the
    /// database, the policies, the rejections and the warnings.
    /// </summary>
    private sealed record Armado(
        ResolucionBaseMcp? Base,
        string? Mensaje,
        IReadOnlyList<PolizaArmada> Polizas,
        IReadOnlyList<PolizaRechazada> Rechazadas,
        IReadOnlyList<string> Avisos);
}
