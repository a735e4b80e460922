using DescargaXML.Core.Acceso;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Consultas de CFDI para las herramientas MCP.
///
/// Reusa las mismas bases que la UI (<see cref="FiltrosCfdi"/>) para que el agente vea exactamente lo mismo que la firma.
/// Cada consulta resuelve el acceso por empresa de este usuario: hay conexiones de escritorio sin usuario (<c>usuarioId</c> nulo),
/// que ven todo, porque ahí el dueño es quien conecta.
/// </summary>
public sealed class FachadaCfdiMcp
{
    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;

    /// <summary>Filas por página.</summary>
    public const int TamanoPagina = 50;

    /// <summary>Conceptos traídos por CFDI. Lo que sigue se cuenta aparte.</summary>
    public const int MaxConceptos = 200;

    /// <summary>Tope del XML embebido en el detalle, en bytes.</summary>
    public const int MaxBytesXml = 256 * 1024;

    /// <summary>Documentos relacionados y pagos que trae el detalle por sección.</summary>
    public const int MaxLigas = 200;

    public FachadaCfdiMcp(AppDbContext db, IAlmacenArchivos almacen) { _db = db; _almacen = almacen; }

    public async Task<PaginaCfdiMcp?> BuscarAsync(int? usuarioId, FiltrosBusquedaCfdiMcp f, string? cursor, int tamano, CancellationToken ct)
    {
        if (!await new AccesoEmpresas(_db, usuarioId).PuedeAsync(f.EmpresaId, ct))
            return null;

        var rfc = await RfcEmpresaAsync(f.EmpresaId, ct);
        // The fingerprint is passed to both reading and writing the cursor, which ties each cursor
        // to the filter that produced it.
        var huella = Huella(f);

        (DateTime, int)? cola = cursor is null ? null : CursorCfdiMcp.Leer(cursor, huella);

        var avisos = new List<string>();

        var consulta = Filtrar(f);

        if (f.MontoMinimo is not null || f.MontoMaximo is not null)
        {
            // Counted before the amount filter narrows the query, so the warning covers rows that
            // match every other filter but cannot be converted to pesos.
            var sinCambio = await SinTipoCambio(consulta).CountAsync(ct);
            if (sinCambio > 0)
                avisos.Add($"{sinCambio} CFDI sin tipo de cambio no entran al filtro de monto.");

            consulta = PorMontoMxn(consulta, f.MontoMinimo, f.MontoMaximo);
        }

        // Counted before the cursor is applied, so this is the total across all pages, not the
        // rows left.
        var total = await consulta.CountAsync(ct);

        // Keyset condition for the next page. It must use the same flow-date expression as the
        // ordering below and as FechaFlujo(). For payment complements and payroll with FechaPago,
        // that date is FechaPago; otherwise it is Fecha. It keeps rows strictly after the cursor
        // in descending order, and ties on the date fall back to the lower Id.
        if (cola is { } c)
            consulta = consulta.Where(x =>
                ((x.TipoComprobante == "P" || x.TipoComprobante == "N") && x.FechaPago != null ? x.FechaPago.Value : x.Fecha) < c.Item1
                || (((x.TipoComprobante == "P" || x.TipoComprobante == "N") && x.FechaPago != null ? x.FechaPago.Value : x.Fecha) == c.Item1 && x.Id < c.Item2));

        // A page size of 0 or less becomes 1, and anything above 50 becomes 50.
        var tam = Math.Clamp(tamano, 1, TamanoPagina);

        // One row more than the page size is fetched to learn whether another page exists without
        // a second count.
        var fila = await consulta.OrderByDescending(x => (x.TipoComprobante == "P" || x.TipoComprobante == "N") && x.FechaPago != null ? x.FechaPago.Value : x.Fecha).ThenByDescending(x => x.Id)
            .Take(tam + 1).ToListAsync(ct);

        var hayMas = fila.Count > tam;
        var filas = fila.Take(tam).ToList();

        var modelos = filas.Select(c => CfdiMcp.Desde(c, rfc)).ToList();

        // The cursor points at the last row kept, not at the extra row, so the next page starts
        // right after it.
        var siguiente = !hayMas ? null
            : CursorCfdiMcp.Escribir(filas[^1].FechaFlujo(), filas[^1].Id, huella);

        // This warning counts only the rows on the current page.
        var sinTipoCambio = modelos.Count(c => c.TotalMxn is null);
        if (sinTipoCambio > 0)
            avisos.Add($"{sinTipoCambio} CFDI están en moneda extranjera sin tipo de cambio: su total en MXN no se calculó.");

        return new PaginaCfdiMcp(f.EmpresaId, total, tam, hayMas, siguiente, modelos, avisos);
    }

    public async Task<ResultadoDetalleCfdiMcp> DetalleAsync(int? usuarioId, string uuid, CancellationToken ct)
    {
        // A null or blank UUID ends up empty and is treated as not found.
        var buscado = (uuid ?? string.Empty).Trim().ToUpperInvariant();
        if (buscado.Length == 0)
            return new ResultadoDetalleCfdiMcp(null, null);

        // El mismo UUID puede estar en varias empresas (el mismo CFDI descargado en distintas bases).
        // Se resuelve primero la empresa, y recién entonces se consulta: así el acceso se valida igual que en el resto de la interfaz.
        var ids = await _db.Cfdis.AsNoTracking().Where(c => c.Uuid == buscado).OrderBy(c => c.Id).Select(c => new { c.Id, c.EmpresaId }).ToListAsync(ct);
        if (ids.Count == 0)
            return new ResultadoDetalleCfdiMcp(null, null);

        var visibles = await new AccesoEmpresas(_db, usuarioId).PermitidasAsync(ct);
        // Rows are ordered by Id, so when several visible companies hold the UUID, the copy with
        // the lowest Id is chosen.
        var elegido = ids.FirstOrDefault(c => visibles.Contains(c.EmpresaId));
        if (elegido is null)
            return new ResultadoDetalleCfdiMcp(ids[0].EmpresaId, null);

        var cfdi = await _db.Cfdis.AsNoTracking()
            .Include(c => c.Conceptos).FirstAsync(c => c.Id == elegido.Id, ct);

        var rfc = await RfcEmpresaAsync(cfdi.EmpresaId, ct);

        var avisos = new List<string>();

        var (xml, avisoXml) = await XmlAsync(cfdi, ct);
        if (avisoXml is not null) avisos.Add(avisoXml);

        // Concepts are sorted by NumConcepto before trimming, so the first 200 by number are kept.
        var conceptos = cfdi.Conceptos.OrderBy(c => c.NumConcepto).ToList();
        if (conceptos.Count > MaxConceptos)
            avisos.Add($"El CFDI tiene {conceptos.Count} conceptos; se muestran los primeros {MaxConceptos}.");

        var impuestos = await ImpuestosAsync(cfdi, ct);

        var pagos = new List<LigaPagoMcp>();
        if (cfdi.TipoComprobante is "I" or "E" && cfdi.MetodoPago == "PPD")
            pagos = await _db.CfdiRelaciones.AsNoTracking()
                .Where(r => r.Origen == OrigenRelacion.Pago && r.UuidRelacionado == cfdi.Uuid
                         && r.Cfdi.EmpresaId == cfdi.EmpresaId)
                .OrderBy(r => r.FechaPago).ThenBy(r => r.Id).Take(MaxLigas + 1)
                .Select(r => new LigaPagoMcp(r.Cfdi.Uuid, r.FechaPago, r.ImportePagado, r.MonedaDocumento, r.NumParcialidad, r.SaldoAnterior, r.SaldoInsoluto))
                .ToListAsync(ct);

        var liquida = new List<LigaPagoMcp>();
        if (cfdi.TipoComprobante == "P")
            liquida = await _db.CfdiRelaciones.AsNoTracking()
                .Where(r => r.CfdiDescargadoId == cfdi.Id && r.Origen == OrigenRelacion.Pago)
                .OrderBy(r => r.Id).Take(MaxLigas + 1)
                .Select(r => new LigaPagoMcp(r.UuidRelacionado, r.FechaPago, r.ImportePagado, r.MonedaDocumento, r.NumParcialidad, r.SaldoAnterior, r.SaldoInsoluto))
                .ToListAsync(ct);

        var relaciones = await RelacionadosAsync(cfdi, usuarioId, ct);

        if (pagos.Count > MaxLigas) avisos.Add($"El CFDI tiene más de {MaxLigas} complementos de pago; se muestran los primeros {MaxLigas}.");
        if (liquida.Count > MaxLigas) avisos.Add($"El pago liquida más de {MaxLigas} documentos; se muestran los primeros {MaxLigas}.");
        if (relaciones.Count > MaxLigas) avisos.Add($"El CFDI tiene más de {MaxLigas} relaciones; se muestran las primeras {MaxLigas}.");

        var detalle = new DetalleCfdiMcp(
            CfdiMcp.Desde(cfdi, rfc),
            conceptos.Take(MaxConceptos).Select(ConceptoMcp.Desde).ToList(),
            conceptos.Count,
            xml,
            impuestos,
            pagos.Take(MaxLigas).ToList(),
            liquida.Take(MaxLigas).ToList(),
            relaciones.Take(MaxLigas).ToList(),
            avisos);

        return new ResultadoDetalleCfdiMcp(cfdi.EmpresaId, detalle);
    }

    private async Task<List<ImpuestoMcp>> ImpuestosAsync(CfdiDescargado cfdi, CancellationToken ct)
    {
        // Payment complements read taxes stored at the complement level. Every other type reads
        // them at the comprobante level.
        var origen = cfdi.TipoComprobante == "P" ? OrigenImpuesto.Pago : OrigenImpuesto.Comprobante;

        var rows = await _db.CfdiImpuestos.AsNoTracking()
            .Where(i => i.CfdiDescargadoId == cfdi.Id && i.Origen == origen)
            .OrderBy(i => i.Tipo).ThenBy(i => i.Impuesto).ThenBy(i => i.TasaOCuota)
            .Take(MaxLigas).ToListAsync(ct);

        return rows.Select(i => new ImpuestoMcp(
            i.Tipo == TipoImpuesto.Retencion ? "Retención" : "Traslado",
            i.Impuesto, i.TipoFactor, i.TasaOCuota, i.Base, i.Importe, i.ImporteMxn)).ToList();
    }

    private async Task<List<RelacionadoMcp>> RelacionadosAsync(CfdiDescargado cfdi, int? usuarioId, CancellationToken ct)
    {
        var rows = await _db.CfdiRelaciones.AsNoTracking()
            .Where(r => r.Origen == OrigenRelacion.Relacionado && r.CfdiDescargadoId == cfdi.Id)
            .OrderBy(r => r.Id).Take(MaxLigas + 1)
            .Select(r => new { r.TipoRelacion, r.UuidRelacionado })
            .ToListAsync(ct);

        // With no relations, the access and lookup queries are skipped.
        if (rows.Count == 0) return [];

        var uuids = rows.Select(r => r.UuidRelacionado).Distinct().ToArray();

        var visibles = (await new AccesoEmpresas(_db, usuarioId).PermitidasAsync(ct)).ToArray();

        // El relacionado puede estar en otra empresa que también se ve: "ir a ese CFDI" tiene que saber dónde es.
        var locales = await _db.Cfdis.AsNoTracking()
            .Where(c => uuids.Contains(c.Uuid) && visibles.Contains(c.EmpresaId)).Select(c => new { c.Uuid, c.EmpresaId })
            .ToListAsync(ct);

        // When a related UUID sits in several visible companies, the lowest EmpresaId is used.
        // Related UUIDs that are not downloaded, or not visible, get null.
        var empresaDe = locales
            .GroupBy(x => x.Uuid).ToDictionary(g => g.Key, g => (int?)g.Min(x => x.EmpresaId));

        return rows.Select(r => new RelacionadoMcp(
            r.TipoRelacion ?? string.Empty,
            r.UuidRelacionado,
            empresaDe.TryGetValue(r.UuidRelacionado, out var e) ? e : null)).ToList();
    }

    private IQueryable<CfdiDescargado> Filtrar(FiltrosBusquedaCfdiMcp f)
    {
        var q = _db.Cfdis.AsNoTracking().Where(x => x.EmpresaId == f.EmpresaId);

        if (f.Desde is { } d) q = q.FlujoDesde(d.ToDateTime(TimeOnly.MinValue));
        // Hasta is inclusive and becomes an exclusive bound at midnight of the next day.
        // DateOnly.MaxValue is skipped because AddDays(1) would throw ArgumentOutOfRangeException.
        if (f.Hasta is { } h && h < DateOnly.MaxValue) q = q.FlujoAntesDe(h.AddDays(1).ToDateTime(TimeOnly.MinValue));

        q = q.PorSentido(f.Sentido).PorEstatus(f.Estatus).PorDocumento(f.Texto);

        if (f.Tipo is not null) q = q.Where(x => x.TipoComprobante == f.Tipo);

        if (!string.IsNullOrWhiteSpace(f.Contraparte))
            q = PorContraparte(q, f.Contraparte.Trim());

        // Una lista vacía no es ningún filtro (no equivale a exactamente nada).
        if (f.Usos is { Count: > 0 } usos)
            q = q.PorUsosCfdi(UsosPorSentido.Ambas(SeleccionLista.Incluir(usos)));

        return q;
    }

    /// <summary>Misma condición que <see cref="CfdiMcp.TotalMxn"/> nulo: sirve para avisar lo que el filtro de monto deja afuera.</summary>
    private static IQueryable<CfdiDescargado> SinTipoCambio(IQueryable<CfdiDescargado> q) =>
        q.Where(x => (x.TipoComprobante == "P" && x.PagoMontoMxn == null)
                 || (x.TipoComprobante != "P"
                  && !(x.Moneda == null || x.Moneda == "" || x.Moneda == "MXN" || x.Moneda == "XXX"
                       || (x.TipoCambio != null && x.TipoCambio > 0))));

    /// <summary>
    /// Filtro de monto sobre el total en pesos.
    ///
    /// En pesos se compara el total; en moneda extranjera, <c>Total × TipoCambio</c> con medio centavo de margen;
    /// en complementos de pago, la columna ya convertida.
    /// </summary>
    private static IQueryable<CfdiDescargado> PorMontoMxn(IQueryable<CfdiDescargado> q, decimal? minimo, decimal? maximo)
    {
        var hayMin = minimo is not null;
        // The 0 defaults are never compared on their own, because each comparison is switched off
        // by hayMin or hayMax.
        var min = minimo ?? 0m;

        var hayMax = maximo is not null;
        var max = maximo ?? 0m;

        // Medio centavo de margen para el total convertido.
        var lo = min - 0.005m;
        // For a maximum of 170, the bound becomes 170.005 and the comparison is strict. A total of
        // 10 at an exchange rate of 17.0004 gives 170.004 and is included. For a minimum of 100,
        // the lower bound is 99.995.
        var hi = max + 0.005m;

        // XXX rows count as zero, so they pass only when 0 lies within the range. With a minimum
        // of 1 they are excluded. With only a maximum of 500 they are included.
        var cero = (!hayMin || 0m >= min) && (!hayMax || 0m <= max);

        return q.Where(x =>
            // Complemento: columna exacta.
            (x.TipoComprobante == "P" && x.PagoMontoMxn != null
                && (!hayMin || x.PagoMontoMxn >= min)
                && (!hayMax || x.PagoMontoMxn <= max))
            ||
            // CFDI en pesos: el total tal cual.
            (x.TipoComprobante != "P"
                && (x.Moneda == null || x.Moneda == "" || x.Moneda == "MXN")
                && (!hayMin || x.Total >= min)
                && (!hayMax || x.Total <= max))
            ||
            // Moneda XXX (sin monto): cuenta como cero.
            (x.TipoComprobante != "P"
                && x.Moneda == "XXX"
                && cero)
            ||
            // Moneda extranjera: Total × TipoCambio, con el margen de medio centavo.
            (x.TipoComprobante != "P"
                && x.Moneda != null && x.Moneda != "" && x.Moneda != "MXN" && x.Moneda != "XXX"
                && x.TipoCambio != null && x.TipoCambio > 0
                && (!hayMin || x.Total * x.TipoCambio.Value >= lo)
                && (!hayMax || x.Total * x.TipoCambio.Value < hi)));
    }

    /// <summary>RFC exacto o parte del nombre, igual que el filtro de contraparte de la UI. Si no es un RFC de 12 o 13 caracteres, se trata como nombre.</summary>
    private static IQueryable<CfdiDescargado> PorContraparte(IQueryable<CfdiDescargado> q, string texto)
    {
        // An RFC matches only on the counterparty side, so the company's own RFC never matches
        // itself.
        if (CatalogoSat.EsRfcValido(texto))
        {
            var rfc = texto.ToUpperInvariant();
            return q.Where(x =>
                (x.RfcEmisor == rfc && x.RfcEmisor != x.Empresa.Rfc)
                || (x.RfcReceptor == rfc && x.RfcReceptor != x.Empresa.Rfc));
        }

        // Name search is a case-insensitive substring match, again only on the counterparty side.
        var nombre = texto.ToUpperInvariant();
        return q.Where(x =>
            (x.RfcEmisor != x.Empresa.Rfc && x.NombreEmisor.ToUpper().Contains(nombre))
            || (x.RfcReceptor != x.Empresa.Rfc && x.NombreReceptor.ToUpper().Contains(nombre)));
    }

    /// <summary>
    /// XML del CFDI, acotado.
    ///
    /// El tope (<see cref="MaxBytesXml"/>) cuida el tamaño de la respuesta: si el XML lo supera, no se incluye y se indica.
    /// </summary>
    private async Task<(string? Xml, string? Aviso)> XmlAsync(CfdiDescargado c, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(c.RutaArchivo))
            return (null, "Este CFDI no tiene XML guardado en el almacén.");

        byte[] bytes;

        // Only a missing file or directory becomes a warning. Any other error propagates.
        try { bytes = await _almacen.LeerAsync(c.RutaArchivo, ct); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        { return (null, "El XML no está en el almacén."); }

        // The check uses the raw byte count. The KB figure uses integer division, so 300,000 bytes
        // shows as 292 KB.
        if (bytes.Length > MaxBytesXml)
            return (null, $"El XML pesa {bytes.Length / 1024} KB y supera el tope de {MaxBytesXml / 1024} KB; no se incluye. Descárgalo desde la web.");

        // Encoding.UTF8.GetString no quita el BOM.
        return (Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), null);
    }

    private async Task<string> RfcEmpresaAsync(int empresaId, CancellationToken ct) =>
        await _db.Empresas.AsNoTracking().Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);

    /// <summary>La firma del filtro, para amarrarla a la página: con otro filtro, lo que sigue al cursor cambia.</summary>
    private static string Huella(FiltrosBusquedaCfdiMcp f)
    {
        // Absent fields become empty strings, which keeps every field in a fixed position.
        const string campo = "|";

        var huella = string.Join(campo,
            f.EmpresaId.ToString(CultureInfo.InvariantCulture),
            f.Desde?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            f.Hasta?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            f.Sentido.ToString(),
            f.Tipo ?? "",
            f.Contraparte?.Trim().ToUpperInvariant() ?? "",
            f.Estatus.ToString(),
            f.Texto?.Trim().ToUpperInvariant() ?? "",
            f.Usos is null ? "" : string.Join(",", f.Usos.Select(u => u.Trim().ToUpperInvariant()).OrderBy(u => u, StringComparer.Ordinal)),
            f.MontoMinimo?.ToString(CultureInfo.InvariantCulture) ?? "",
            f.MontoMaximo?.ToString(CultureInfo.InvariantCulture) ?? "");

        // The fingerprint is 16 hex characters, the first 8 bytes of the SHA-256 hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(huella))).Substring(0, 16);
    }
}
