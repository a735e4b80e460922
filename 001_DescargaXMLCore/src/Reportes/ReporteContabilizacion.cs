using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Reportes;

// El detalle de contabilización no guarda nada: cruza la contabilidad de cada empresa en la
// misma base contable que usa Diarios XML.
public sealed class ReporteContabilizacion
{
    readonly AppDbContext _db;
    readonly ILectorContabilidad _lector;
    readonly IBasesContablesEmpresa _bases;
    readonly ILogger<ReporteContabilizacion> _logger;
    readonly IMemoryCache _cache;

    static readonly TimeSpan IntervaloLog = TimeSpan.FromMinutes(10);

    public ReporteContabilizacion(AppDbContext db, ILectorContabilidad lector,
        IBasesContablesEmpresa bases, ILogger<ReporteContabilizacion> logger, IMemoryCache cache)
    {
        _db = db;
        _lector = lector;
        _bases = bases;
        _logger = logger;
        _cache = cache;
    }

    public async Task<ResultadoContabilizacion> GenerarAsync(FiltroReporte filtro, CancellationToken ct)
    {
        // The split query loads Impuestos separately, so comprobante columns are not repeated once
        // per tax row.
        var cfdis = await _db.Cfdis.Include(c => c.Empresa).Include(c => c.Impuestos)
            .AsSplitQuery().AsNoTracking()
            .Where(c => c.TipoComprobante != "T")
            .PorPeriodoFlujo(filtro.FechaInicio, filtro.FechaFin)
            .PorEmpresas(filtro.EmpresaIds)
            .PorMetodoPago(filtro.MetodoPago)
            .PorFormasPago(filtro.FormasPago)
            .PorUsosCfdi(filtro.UsosCfdi)
            .PorTiposComprobante(filtro.TiposComprobante)
            .PorContrapartes(filtro.Contrapartes)
            .PorEstatus(filtro.Estatus)
            .ToListAsync(ct);

        // Each empresa is read once, however many comprobantes it has. An empty list reads
        // nothing.
        var polizas = await LeerPolizasAsync(
            cfdis.Select(c => c.Empresa).DistinctBy(e => e.Id), ct);

        return Calcular(cfdis, polizas, filtro.Contabilizado);
    }

    /// <summary>
    /// Los CFDI vigentes de la empresa que llevan contabilidad (I, E, P y N): la misma selección
    /// que abre el enlace del pendiente de contabilización, desde el primer ejercicio de la
    /// ventana de pendientes.
    /// </summary>
    public async Task<IReadOnlyList<CfdiDescargado>> CfdisAsync(Empresa empresa, CancellationToken ct)
    {
        var desde = new DateTime(VentanaPendientes.PrimerEjercicio(VentanaPendientes.HoyMexico(TimeProvider.System)), 1, 1);
        return await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                && (c.TipoComprobante == "I" || c.TipoComprobante == "E" || c.TipoComprobante == "P" || c.TipoComprobante == "N"))
            .FlujoDesde(desde)
            .ToListAsync(ct);
    }

    /// <summary>Las pólizas de la contabilidad de una sola empresa.</summary>
    public Task<PolizasPorEmpresa> PolizasAsync(Empresa empresa, CancellationToken ct) =>
        LeerPolizasAsync([empresa], ct);

    // Las comprobantes se filtran por ADD y la base operativa de cada empresa: una que no
    // usa Add queda fuera; una cuya búsqueda falla queda fuera también, pero no arrastra a las
    // demás.
    public async Task<PolizasPorEmpresa> LeerPolizasAsync(
        IEnumerable<Empresa> empresas, CancellationToken ct)
    {
        // A null value means there are no usable pólizas. That happens when the empresa lacks Add,
        // has no vigent bases, or its read failed.
        var porEmpresa = new Dictionary<int, IReadOnlyDictionary<string, IReadOnlyList<PolizaCfdi>>?>();
        var conError = new List<Empresa>();
        var noVigentes = new Dictionary<int, int>();
        var avisos = new List<AvisoBaseContable>();

        foreach (var empresa in empresas)
        {
            if (!empresa.TieneAdd)
            {
                porEmpresa[empresa.Id] = null;
                continue;
            }

            // Any failure except cancellation marks only this empresa and the loop continues.
            // Cancellation propagates and ends the whole read.
            try
            {
                var bases = await _bases.ObtenerAsync(empresa, ct, sinCache: false);
                if (bases.NoVigentes > 0) noVigentes[empresa.Id] = bases.NoVigentes;
                avisos.AddRange(AvisoBaseContable.De(empresa, bases));

                var rutas = bases.Vigentes;
                // When there are no vigent routes, the empresa is treated like one without
                // contabilidad rather than as an error.
                var polizas = rutas.Count == 0
                    ? null
                    : await _lector.PolizasAsync(rutas, ct);
                porEmpresa[empresa.Id] = polizas == null ? null : Indexar(polizas);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "No se pudo leer la contabilidad de {Rfc}", empresa.Rfc);
                conError.Add(empresa);
                porEmpresa[empresa.Id] = null;
                await RegistrarLogAsync(empresa, ex, ct);
            }
        }

        return new PolizasPorEmpresa(porEmpresa, conError, noVigentes, avisos);
    }

    // Por página: lee solo los UUIDs de las filas mostradas. La foto
    // completa sigue usando LeerPolizasAsync.
    public async Task<PolizasPorEmpresa> LeerPolizasDePaginaAsync(
        IEnumerable<CfdiDescargado> cfdis, CancellationToken ct)
    {
        var porEmpresa = new Dictionary<int, IReadOnlyDictionary<string, IReadOnlyList<PolizaCfdi>>?>();
        var conError = new List<Empresa>();
        var noVigentes = new Dictionary<int, int>();
        var avisos = new List<AvisoBaseContable>();

        foreach (var grupo in cfdis.GroupBy(c => c.EmpresaId))
        {
            // Every row in the group shares EmpresaId, so the first row's Empresa stands for all
            // of them. This requires the Empresa navigation to be loaded.
            var empresa = grupo.First().Empresa;
            if (!empresa.TieneAdd)
            {
                porEmpresa[grupo.Key] = null;
                continue;
            }

            // The UUIDs are deduplicated ignoring case, matching the case-insensitive lookup that
            // Indexar builds.
            var uuids = grupo.Select(c => c.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            try
            {
                var bases = await _bases.ObtenerAsync(empresa, ct, sinCache: false);
                if (bases.NoVigentes > 0) noVigentes[grupo.Key] = bases.NoVigentes;
                avisos.AddRange(AvisoBaseContable.De(empresa, bases));

                var rutas = bases.Vigentes;
                var polizas = rutas.Count == 0
                    ? null
                    : await _lector.PolizasDeUuidsAsync(rutas, uuids, ct);
                porEmpresa[grupo.Key] = polizas == null ? null : Indexar(polizas);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "No se pudo leer la contabilidad de {Rfc}", empresa.Rfc);
                conError.Add(empresa);
                porEmpresa[grupo.Key] = null;
                await RegistrarLogAsync(empresa, ex, ct);
            }
        }

        return new PolizasPorEmpresa(porEmpresa, conError, noVigentes, avisos);
    }

    // Atados: como mucho una vez cada diez minutos por empresa.
    async Task RegistrarLogAsync(Empresa empresa, Exception ex, CancellationToken ct)
    {
        var clave = $"contabilidad:log:{empresa.Id}";
        if (_cache.TryGetValue(clave, out _)) return;

        // The mark is set before the write, so a write that fails still counts toward the
        // ten-minute window and does not retry on every report.
        _cache.Set(clave, true, IntervaloLog);

        var mensaje = $"No se pudo leer la contabilidad de {empresa.Rfc}: {ex.Message}";
        try
        {
            // The message is cut to 4000 characters, so a 4500-character message keeps its first
            // 4000.
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = empresa.Id,
                Tipo = TipoEvento.Contabilidad,
                Exito = false,
                Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000]
            });
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception dbEx) when (dbEx is not OperationCanceledException)
        {
            // A failed SaveChangesAsync leaves the LogEvento tracked on the shared context.
            // Clearing it keeps a later save on the same context from retrying it and failing
            // again. The comprobantes were read with AsNoTracking, so this class loses nothing
            // else.
            _db.ChangeTracker.Clear();
        }
    }

    static IReadOnlyDictionary<string, IReadOnlyList<PolizaCfdi>> Indexar(
        IReadOnlyList<PolizaCfdi> polizas)
    {
        // Varios pólizas distintas pueden traer el mismo UUID (timbre pegado en más de una):
        // se mantienen todos; sin duplicados exactos.
        var dic = new Dictionary<string, Dictionary<(int, int, string, int), PolizaCfdi>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var p in polizas)
        {
            if (!dic.TryGetValue(p.Uuid, out var porTipo))
            {
                porTipo = new Dictionary<(int, int, string, int), PolizaCfdi>();
                dic[p.Uuid] = porTipo;
            }
            // Pólizas sharing a UUID are told apart by ejercicio, periodo, tipo and folio, and the
            // first one seen wins. Three rows (1, 3, Diario, 15), (1, 3, Diario, 15) and (1, 4,
            // Egreso, 7) become two entries.
            var llave = (p.Ejercicio, p.Periodo, p.TipoPoliza, p.Folio);
            if (!porTipo.ContainsKey(llave))
                porTipo[llave] = p;
        }
        // Each list is sorted so the detail rows come out in a stable order.
        return dic.ToDictionary(kv => kv.Key,
            kv => (IReadOnlyList<PolizaCfdi>)kv.Value.Values
                .OrderBy(p => p.Ejercicio).ThenBy(p => p.Periodo)
                .ThenBy(p => p.TipoPoliza).ThenBy(p => p.Folio)
                .ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    // Lógica pura del detalle: separado para poder probarlo sin base de datos.
    public static ResultadoContabilizacion Calcular(
        IReadOnlyList<CfdiDescargado> cfdis, PolizasPorEmpresa polizas, ContabilizadoFiltro filtro)
    {
        var filas = new List<FilaContabilizacion>();
        var ejemplares = new List<(CfdiDescargado Cfdi, string Estado, string Moneda)>();
        var omitidas = new Dictionary<string, string>(StringComparer.Ordinal);

        void Omitir(string rfc, string motivo)
        {
            // Si la empresa apareció sin contabilidad y al mismo tiempo con la lectura fallida,
            // se le nombra una sola vez, por el motivo más revelador.
            if (motivo == "no se pudo leer su contabilidad" || !omitidas.ContainsKey(rfc))
                omitidas[rfc] = motivo;
        }

        foreach (var c in cfdis)
        {
            // Los timbrados de nómina no llevan contabilidad propia.
            if (c.TipoComprobante == "T") continue;

            var estado = polizas.Estado(c);

            if (EstadoContabilizacion.EsSinLectura(estado))
            {
                // Sin dato de contabilización no entran ni en el detalle ni en la foto,
                // para no inventar porcentajes.
                Omitir(c.Empresa.Rfc, estado == "No se pudo leer" ? "no se pudo leer su contabilidad" : "no tiene contabilidad ligada");
                continue;
            }

            // The filter applies only after omissions are recorded, so omitted empresas are
            // reported whatever the filter is.
            if (filtro == ContabilizadoFiltro.Si && estado != "Contabilizado") continue;
            if (filtro == ContabilizadoFiltro.No && estado != "No contabilizado") continue;

            var (moneda, iva, ieps, ivaRet, isrRet) = Importes(c);

            // There is one ejemplar per comprobante, recorded before it expands into one row per
            // póliza.
            ejemplares.Add((c, estado, moneda));

            var infos = polizas.De(c);
            // A comprobante with no pólizas still gets one row, with empty póliza fields.
            if (infos.Count == 0)
            {
                filas.Add(Fila(c, estado, moneda, iva, ieps, ivaRet, isrRet, null));
                continue;
            }

            // A comprobante found in three pólizas gives three rows here but counts once in the
            // summary.
            foreach (var p in infos)
                filas.Add(Fila(c, estado, moneda, iva, ieps, ivaRet, isrRet, p));
        }

        filas = filas
            .OrderBy(f => f.EmpresaRfc, StringComparer.Ordinal).ThenBy(f => f.Fecha)
            .ThenBy(f => f.Uuid, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Periodo, StringComparer.Ordinal)
            .ThenBy(f => f.TipoPoliza, StringComparer.Ordinal)
            .ThenBy(f => f.FolioPoliza)
            .ToList();

        // El resumen se calcula sobre los ejemplares, para que las pólizas repetidas
        // no engorden el conteo ni el total.
        var resumenes = ejemplares
            .GroupBy(x => (Rfc: x.Cfdi.Empresa.Rfc, x.Moneda))
            .Select(g => new ResumenContabilizacion(
                g.Key.Rfc, g.Key.Moneda,
                g.Count(),
                g.Count(x => x.Estado == "Contabilizado"),
                g.Count(x => x.Estado == "No contabilizado"),
                g.Where(x => x.Estado == "Contabilizado").Sum(x => x.Cfdi.Total),
                g.Where(x => x.Estado == "No contabilizado").Sum(x => x.Cfdi.Total)))
            .OrderBy(r => r.EmpresaRfc, StringComparer.Ordinal).ThenBy(r => r.Moneda, StringComparer.Ordinal)
            .ToList();

        // This adds empresas whose read failed even if none of their comprobantes were seen.
        // Omitir lets this motive override "no tiene contabilidad ligada".
        foreach (var e in polizas.ConError)
            Omitir(e.Rfc, "no se pudo leer su contabilidad");

        var omitidasFinal = omitidas.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new EmpresaOmitidaContabilizacion(kv.Key, kv.Value))
            .ToList();

        var avisos = polizas.Avisos;
        var noLeidas = polizas.ConError.Select(e => e.Rfc)
            .OrderBy(r => r, StringComparer.Ordinal).ToList();

        return new ResultadoContabilizacion(filas, resumenes, noLeidas, avisos, omitidasFinal);
    }

    static (string Moneda, decimal? Iva, decimal? Ieps, decimal? IvaRet, decimal? IsrRet) Importes(CfdiDescargado c)
    {
        var origen = c.TipoComprobante == "P" ? OrigenImpuesto.Pago : OrigenImpuesto.Comprobante;
        // En los complementos de pago se toman los impuestos de los pagos; en los demás,
        // los del comprobante.
        var filas = c.Impuestos.Where(i => i.Origen == origen).ToList();

        decimal? Suma(TipoImpuesto tipo, string impuesto)
        {
            var sel = filas.Where(i => i.Tipo == tipo && i.Impuesto == impuesto).ToList();
            // Null means no matching tax row, which differs from a row whose importe is 0.
            return sel.Count == 0 ? null : sel.Sum(i => i.Importe);
        }

        // Una póliza expresa sus importes en una sola moneda; si los impuestos del comprobante
        // traen varias, el detalle no puede compararlos y se deja el asunto visible como
        // "Varias", sin importes, en vez de sumar monedas distintas.
        var monedas = filas.Select(i => i.Moneda).Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct().ToList();
        if (monedas.Count > 1)
            return ("Varias", null, null, null, null);
        // Without a currency on its taxes, the comprobante's own Moneda is used, or "" if that is
        // null.
        var moneda = monedas.Count == 1 ? monedas[0] : c.Moneda ?? "";

        return (moneda,
            Suma(TipoImpuesto.Traslado, "002"),
            Suma(TipoImpuesto.Traslado, "003"),
            Suma(TipoImpuesto.Retencion, "002"),
            Suma(TipoImpuesto.Retencion, "001"));
    }

    static FilaContabilizacion Fila(CfdiDescargado c, string estado, string moneda,
        decimal? iva, decimal? ieps, decimal? ivaRet, decimal? isrRet, PolizaCfdi? poliza)
    {
        var empresa = c.Empresa;
        // "A" and "15" give "A-15". Only "15" gives "15". Both blank give "".
        var folio = string.Join("-", new[] { c.Serie, c.Folio }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        // If the empresa is the emisor, the counterpart is the receptor; otherwise it is the
        // emisor. The RFCs are compared trimmed and ignoring case.
        var emisor = string.Equals(c.RfcEmisor.Trim(), empresa.Rfc.Trim(), StringComparison.OrdinalIgnoreCase);

        return new FilaContabilizacion(
            empresa.Rfc,
            c.FechaFlujo(),
            folio,
            c.Uuid,
            c.TipoComprobante,
            emisor ? c.RfcReceptor : c.RfcEmisor,
            (emisor ? c.NombreReceptor : c.NombreEmisor) ?? "",
            ReglaEstatusAdd.Deseado(c, empresa),
            moneda,
            c.TipoCambio,
            c.Subtotal,
            iva,
            ieps,
            ivaRet,
            isrRet,
            c.Total,
            estado,
            poliza?.TipoPoliza,
            poliza?.Folio,
            poliza?.PeriodoTexto,
            poliza?.Fecha,
            c.Id);
    }
}
