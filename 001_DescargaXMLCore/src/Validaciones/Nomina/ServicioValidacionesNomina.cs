using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Caso de uso que evalúa las alertas de la nómina. Reúne los recibos (leyendo
/// el XML de cada CFDI tipo N que la descarga ya tiene), el catálogo de alertas
/// y qué validaciones apagó la empresa, y entrega el informe por mes.
/// </summary>
public sealed class ServicioValidacionesNomina
{
    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;
    private readonly IMemoryCache _cache;

    public ServicioValidacionesNomina(AppDbContext db, IAlmacenArchivos almacen, IMemoryCache cache)
    {
        _db = db;
        _almacen = almacen;
        _cache = cache;
    }

    /// <summary>
    /// Cuánto tiempo se reutilizan los recibos ya leídos de un año sin volver a
    /// leer sus XML. La clave lleva la cuenta y el Id más alto de la consulta,
    /// así que un alta o una baja la invalida antes de que venza.
    /// </summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>
    /// El panel de un mes: el año completo entra antes de cortarlo en el mes,
    /// porque las alertas se miran también contra los recibos anteriores aunque
    /// sean de otro mes.
    /// </summary>
    public async Task<ResultadoValidacionesNomina> EvaluarAsync(int empresaId, int anio, int mes, CancellationToken ct)
        => EvaluarMes(await LeerEjercicioAsync(empresaId, anio, ct), mes);

    /// <summary>
    /// Los doce meses del año de un hilo. La lectura del ejercicio se hace una
    /// sola vez y los meses salen de ella, en lugar de releer los recibos por
    /// cada mes.
    /// </summary>
    public async Task<IReadOnlyList<ResultadoValidacionesNomina>> EvaluarEjercicioAsync(
        int empresaId, int anio, CancellationToken ct)
    {
        var lectura = await LeerEjercicioAsync(empresaId, anio, ct);
        // Index 0 is January, index 11 December.
        return Enumerable.Range(1, 12).Select(mes => EvaluarMes(lectura, mes)).ToList();
    }

    private async Task<LecturaEjercicio> LeerEjercicioAsync(int empresaId, int anio, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.Rfc, e.ZonaFronteraNorte })
            .FirstOrDefaultAsync(ct);
        // A missing company or one without an RFC reads no CFDIs; every month then reports zero
        // counts and no alerts.
        if (empresa is null || empresa.Rfc == "")
            return new LecturaEjercicio(
                empresaId, anio, false, false,
                Array.Empty<EntradaAnio>(), new HashSet<string>());

        var entradas = await LeerAnioAsync(empresaId, empresa.Rfc, anio, ct);
        var apagadas = (await _db.ValidacionesDesactivadas.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId)
            .Select(d => d.Clave)
            .ToListAsync(ct)).ToHashSet();

        return new LecturaEjercicio(
            empresaId, anio, true, empresa.ZonaFronteraNorte, entradas, apagadas);
    }

    private static ResultadoValidacionesNomina EvaluarMes(LecturaEjercicio lectura, int mes)
    {
        var anio = lectura.Anio;
        if (!lectura.Existe)
            return new ResultadoValidacionesNomina(
                lectura.EmpresaId, anio, mes, 0, 0,
                Array.Empty<ResultadoAlertaNominaVista>());

        // Cutoff is the first day of the following month; December rolls into January of the next
        // year. `mes` outside 1 to 12 makes the DateTime constructor throw.
        var corte = new DateTime(anio, mes, 1).AddMonths(1);
        // Keeps every earlier month of the year too, so alerts can compare against previous
        // receipts.
        var hastaMes = lectura.Entradas.Where(e => e.Flujo < corte).ToList();
        var recibos = hastaMes.Where(e => e.Recibo is not null)
            .Select(e => e.Recibo!).ToList();
        // Counts only CFDIs whose XML yielded no receipt, placed in the month by flow date.
        var cfdisDelMes = hastaMes.Count(e =>
            e.Flujo.Year == anio && e.Flujo.Month == mes && e.Recibo is null);
        // Readable receipts are counted by their payment date, not the flow date used for the
        // cutoff.
        var valesDelMes = recibos.Count(r => r.FechaPago.Year == anio && r.FechaPago.Month == mes);

        var ctx = new ContextoNomina(anio, mes, lectura.ZonaFronteraNorte, recibos);
        // Switched-off alerts are never evaluated and do not appear in the result at all.
        var alertas = CatalogoAlertasNomina.Todas
            .Where(a => !lectura.Apagadas.Contains(a.Clave))
            .Select(a =>
            {
                var r = a.Evaluar(ctx);
                return new ResultadoAlertaNominaVista(a, r.Hallazgos, r.SinValores);
            })
            .ToList();

        return new ResultadoValidacionesNomina(
            lectura.EmpresaId, anio, mes, valesDelMes, cfdisDelMes, alertas);
    }

    /// <summary>
    /// Los recibos del año se guardan en caché y se reutilizan mientras la
    /// consulta del año tenga la misma cantidad de filas y el mismo Id más alto;
    /// una nómina recién llegada invalida la caché sola.
    /// </summary>
    private async Task<IReadOnlyList<EntradaAnio>> LeerAnioAsync(
        int empresaId, string rfc, int anio, CancellationToken ct)
    {
        var (cantidad, maximo) = await MarcaAnioAsync(empresaId, rfc, anio, ct);
        // Count and highest Id are part of the key, so a changed CFDI set misses the cache and old
        // entries simply expire.
        var clave = $"validaciones-nomina:{empresaId}:{rfc}:{anio}:{cantidad}:{maximo}";
        if (_cache.TryGetValue(clave, out IReadOnlyList<EntradaAnio>? guardadas) && guardadas is not null)
            return guardadas;

        var cfdis = await VigentesDelAnio(empresaId, rfc, anio).ToListAsync(ct);
        var leidos = await LectorRecibosNomina.LeerAsync(_almacen, cfdis, ct);
        // Dictionary keyed by CfdiId: each readable receipt's CfdiId must be unique, or
        // ToDictionary throws.
        var recibos = leidos.Recibos
            .Where(r => r.Nomina is not null)
            .ToDictionary(r => r.CfdiId);
        // Every CFDI gets an entry even when its XML could not be read (Recibo null), so the
        // unreadable count per month stays available.
        var entradas = cfdis.Select(c => new EntradaAnio(
            c.Id,
            c.FechaFlujo(),
            recibos.TryGetValue(c.Id, out var r)
                ? new ReciboNomina(c.Id, c.Uuid, c.RfcReceptor, c.NombreReceptor,
                    c.FechaFlujo(), r.Nomina)
                : null)).ToList();

        // Absolute expiry of VigenciaCache after the write, whether or not the entry is read
        // again.
        _cache.Set<IReadOnlyList<EntradaAnio>>(clave, entradas, VigenciaCache);
        return entradas;
    }

    /// <summary>
    /// Dos números que solo cambian cuando la consulta del año cambia: cuántas
    /// filas tiene —un alta o una baja cambia la cuenta— y el Id más alto.
    /// </summary>
    private async Task<(int cantidad, int maximo)> MarcaAnioAsync(
        int empresaId, string rfc, int anio, CancellationToken ct)
    {
        var consulta = VigentesDelAnio(empresaId, rfc, anio);
        var cantidad = await consulta.CountAsync(ct);
        // MaxAsync over an empty sequence of non-nullable int throws, so an empty year returns (0,
        // 0) without asking for the maximum.
        if (cantidad == 0)
            return (0, 0);
        return (cantidad, await consulta.MaxAsync(c => c.Id, ct));
    }

    /// <summary>
    /// Los CFDI de nómina vigentes que la empresa emitió en el año, sin los que
    /// están en estado Conocido ni los que fallaron al descargarse.
    /// RFC y anio entran como parámetros de la consulta, no interpolados.
    /// </summary>
    private IQueryable<CfdiDescargado> VigentesDelAnio(int empresaId, string rfc, int anio)
        => _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId &&
                        c.TipoComprobante == "N" &&
                        c.RfcEmisor == rfc)
            .PorPeriodoFlujo(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31))
            .PorEstatus(EstatusCfdiFiltro.Vigentes)
            .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga);

    private sealed record EntradaAnio(int CfdiId, DateTime Flujo, ReciboNomina? Recibo);

    private sealed record LecturaEjercicio(
        int EmpresaId,
        int Anio,
        bool Existe,
        bool ZonaFronteraNorte,
        IReadOnlyList<EntradaAnio> Entradas,
        HashSet<string> Apagadas);
}
