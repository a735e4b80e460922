using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Validaciones.Nomina;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Ejecuta el catálogo contra los CFDI del ejercicio y adjunta la revisión de cada hallazgo. No persistimos
/// hallazgos: se recalculan al vuelo y las revisiones se identifican por clave y CFDI.
/// </summary>
public sealed partial class ServicioValidaciones
{
    /// <summary>
    /// Tamaño de los bloques de consulta: SQL Server rechaza una petición con más de <c>2100</c> parámetros
    /// y 400 deja margen.
    /// </summary>
    private const int TamanoBloque = 400;

    private readonly AppDbContext _db;

    public ServicioValidaciones(AppDbContext db) => _db = db;

    /// <summary>Cada validación y sus hallazgos, ordenados igual que en la card. Vacío si no hay CFDI; hallazgos vacíos si no dispara.</summary>
    public async Task<IReadOnlyList<ResultadoValidacion>> EvaluarAsync(
        int empresaId, int ejercicio, CancellationToken ct)
    {
        // Without a context, nothing else is loaded.
        var ctx = await ArmarContextoAsync(empresaId, ejercicio, ct);
        if (ctx is null) return Array.Empty<ResultadoValidacion>();

        var apagadas = await DesactivadasAsync(empresaId, ct);

        // Todas las revisiones de la empresa: la de un hallazgo ya corregido queda huérfana a propósito y
        // simplemente no casa con ninguna fila.
        var revisiones = await _db.RevisionesValidacion
            .AsNoTracking()
            .Where(r => r.EmpresaId == empresaId)
            .ToListAsync(ct);
        // Each review is keyed by clave and CFDI, one per pair within the company.
        var porClave = revisiones.ToDictionary(r => (r.Clave, r.CfdiDescargadoId));

        // Disabled checks are left out entirely, not returned with empty findings.
        return CatalogoValidaciones.Todas
            .Where(v => !apagadas.Contains(v.Clave))
            .Select(v => new ResultadoValidacion(v, SinConstancia: v.RequiereConstancia && ctx.Regimenes is null,
                [.. v.Evaluar(ctx).OrderBy(h => h.FechaFlujo).ThenBy(h => h.Uuid)
                    .Select(h => new HallazgoConRevision(
                        Enriquecer(ctx, h),
                        porClave.TryGetValue((h.Clave, h.CfdiId), out var r)
                            ? new RevisionVista(r.Usuario, r.RevisadoUtc, r.Comentario)
                            : null))]))
            .ToList();
    }

    /// <summary>
    /// Adjunta al hallazgo los documentos relacionados del CFDI en el contexto, sin duplicados: los genéricos
    /// se comparan por uuid y los de pago por uuid, parcialidad, fecha e importe.
    /// </summary>
    internal static HallazgoValidacion Enriquecer(ContextoValidacion ctx, HallazgoValidacion h)
    {
        // If the CFDI is not in the context, the finding is returned unchanged.
        if (!ctx.PorId.TryGetValue(h.CfdiId, out var uno))
            return h;

        var genericosNormales = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vistos = new HashSet<(string Uuid, int? Num, DateTime? Fecha, decimal? Importe)>();
        var cubos = new List<DocumentoRelacionadoValidacion>();
        // The finding's own related documents come first, so when a document appears twice, the
        // finding's copy is the one kept.
        foreach (var r in h.RelacionadosOVacio.Concat(ctx.RelacionadosGenerales(uno)))
        {
            if (r.Pago is not { } p)
            {
                if (genericosNormales.Add(r.Uuid)) cubos.Add(r);
                continue;
            }

            // A payment document is kept once per parcialidad, date and amount, so two
            // parcialidades of the same uuid both survive. A generic document is kept only once
            // per uuid, whatever its case.
            if (vistos.Add((r.Uuid, p.NumParcialidad, p.FechaPago, p.ImportePagado)))
                cubos.Add(r);
        }

        return h with
        {
            Relacionados = cubos.Count == 0 ? null : cubos,
        };
    }

    /// <summary>ISR retenido a nivel comprobante por CFDI del ejercicio.</summary>
    private async Task<IReadOnlyDictionary<int, decimal>> IsrRetenidoPorCfdiAsync(int empresaId, DateTime inicio, DateTime fin, CancellationToken ct)
    {
        // This stays an IQueryable, so the filter goes into the same SQL as a subquery. The number
        // of ids never counts against the parameter limit.
        var idsDelEjercicio = Base(empresaId).FlujoDesde(inicio).FlujoAntesDe(fin).Select(c => c.Id);

        return await _db.CfdiImpuestos
            .AsNoTracking()
            .Where(i => i.Origen == OrigenImpuesto.Comprobante && i.Tipo == TipoImpuesto.Retencion && i.Impuesto == "001"
                && idsDelEjercicio.Contains(i.CfdiDescargadoId))
            .GroupBy(i => i.CfdiDescargadoId)
            .Select(g => new { Id = g.Key, Isr = g.Sum(i => i.Importe) })
            .ToDictionaryAsync(x => x.Id, x => x.Isr, ct);
    }

    /// <summary>Regímenes de la constancia fiscal más reciente con regímenes leídos; <c>null</c> si no la hay o no trae ninguno.</summary>
    private async Task<IReadOnlyList<RegimenVigente>?> RegimenesAsync(int empresaId, CancellationToken ct)
    {
        // Only a constancia with at least one non-empty régimen clave qualifies. A newer
        // constancia without any falls back to an older one that has them.
        if (await _db.ConstanciasFiscales
                .AsNoTracking()
                .Where(c => c.EmpresaId == empresaId && c.RegimenesLeidosUtc != null
                    && _db.RegimenesConstancia.Any(r => r.ConstanciaFiscalId == c.Id && r.Clave != ""))
                .OrderByDescending(c => c.DescargadaUtc)
                .ThenByDescending(c => c.Id)
                .Select(c => (int?)c.Id)
                .FirstOrDefaultAsync(ct) is not int id)
            return null;

        var regimenes = await _db.RegimenesConstancia
            .AsNoTracking()
            .Where(r => r.ConstanciaFiscalId == id && r.Clave != "")
            .Select(r => new RegimenVigente(r.Clave, r.FechaInicio, r.FechaFin))
            .ToListAsync(ct);

        return regimenes.Count == 0 ? null : regimenes;
    }

    internal static CfdiValidable Proyectar(CfdiDescargado c, string rfcEmpresa, IReadOnlyDictionary<int, decimal>? isrPorCfdi = null)
    {
        // With a dictionary, a CFDI missing from it gets 0m. Without a dictionary, it gets null.
        var isr = isrPorCfdi?.GetValueOrDefault(c.Id);

        // The side is decided by the emitter RFC, ignoring case. The counterpart's RFC and name
        // are always taken from the opposite side.
        var esEmisor = string.Equals(c.RfcEmisor, rfcEmpresa, StringComparison.OrdinalIgnoreCase);
        return new CfdiValidable(
            c.Id, c.Uuid,
            esEmisor ? LadoCfdi.Emitida : LadoCfdi.Recibida,
            c.TipoComprobante, c.Fecha, c.FechaFlujo(),
            c.FormaPago, c.MetodoPago, c.UsoCfdi, c.Moneda, c.TipoCambio, c.Total, c.EsCancelado,
            c.RegimenFiscalEmisor, c.RegimenFiscalReceptor,
            c.ConceptosConCuentaPredial, esEmisor ? c.RfcReceptor : c.RfcEmisor,
            esEmisor ? c.NombreReceptor : c.NombreEmisor,
            c.Relaciones
                .Select(r => new RelacionValidable(r.Origen, r.UuidRelacionado.Trim(),
                    r.TipoRelacion, r.NumParcialidad, r.ImportePagado, r.MonedaDocumento,
                    r.FechaPago, r.SaldoAnterior, r.SaldoInsoluto))
                .ToList(),
            c.PagoMontoMxn,
            c.Serie, c.Folio, isr,
            c.RfcEmisor, c.RfcReceptor);
    }

    public async Task<bool> RevisarAsync(
        int empresaId, string clave, int cfdiId, string? usuario, string? comentario,
        DateTime ahoraUtc, CancellationToken ct)
    {
        // Clave desconocida devuelve false y no una fila sin dueño en el catálogo: ni la card ni la
        // bandeja la mostrarían nunca.
        if (CatalogoValidaciones.Buscar(clave) is null) return false;

        // El CFDI debe ser de la empresa: un id de otra devuelve false y no crea fila huérfana.
        if (!await _db.Cfdis.AnyAsync(c => c.Id == cfdiId && c.EmpresaId == empresaId, ct)) return false;

        // Se recorta antes de persistir para no exceder la columna.
        var texto = string.IsNullOrWhiteSpace(comentario) ? null : comentario.Trim();
        // Both a blank comment and one of only whitespace are stored as null. A 620-character
        // comment keeps its first 500 characters.
        if (texto is { Length: > 500 }) texto = texto[..500];

        var fila = await _db.RevisionesValidacion
            .FirstOrDefaultAsync(r => r.EmpresaId == empresaId && r.Clave == clave && r.CfdiDescargadoId == cfdiId, ct);

        if (fila is null)
        {
            _db.RevisionesValidacion.Add(new RevisionValidacion
            {
                EmpresaId = empresaId,
                Clave = clave,
                CfdiDescargadoId = cfdiId,
                Usuario = usuario is { Length: > 256 } ? usuario[..256] : usuario ?? "",
                RevisadoUtc = ahoraUtc,
                Comentario = texto,
            });
        }
        else
        {
            // Updating overwrites the comment even with null, so marking a finding as reviewed
            // again without a comment erases the earlier one. Usuario is only set when the row is
            // created, so the original reviewer is kept.
            fila.Comentario = texto;
            fila.RevisadoUtc = ahoraUtc;
        }

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        // Carrera entre dos «Revisado» a la vez: el índice UNIQUE la resuelve por nosotros y basta con
        // dejar el nuestro.
        catch (DbUpdateException) when (fila is null)
        {
            // This only runs when the failed save was an insert. Clearing the tracker drops the
            // pending entity so the context can be reused. A failed update still throws.
            _db.ChangeTracker.Clear();
        }

        return true;
    }

    public async Task ReabrirAsync(int empresaId, string clave, int cfdiId, CancellationToken ct)
    {
        var fila = await _db.RevisionesValidacion
            .FirstOrDefaultAsync(r => r.EmpresaId == empresaId && r.Clave == clave && r.CfdiDescargadoId == cfdiId, ct);
        // Reopening something that was never reviewed does nothing.
        if (fila is null) return;

        _db.RevisionesValidacion.Remove(fila);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Las claves que esta empresa tiene apagadas.</summary>
    public async Task<IReadOnlySet<string>> DesactivadasAsync(int empresaId, CancellationToken ct)
        => (await _db.ValidacionesDesactivadas.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId)
            .Select(d => d.Clave)
            .ToListAsync(ct))
            .ToHashSet();

    /// <summary>
    /// Deja apagadas EXACTAMENTE las claves del grupo que no vienen en <paramref name="encendidas"/>. Se
    /// reemplaza en bloque y no se hace diff porque el input tiene pocas filas y el estado anterior no interesa.
    /// Sólo se toman las claves del catálogo, así que una clave ajena no se apaga.
    /// </summary>
    public async Task GuardarEncendidasAsync(
        int empresaId, IReadOnlyCollection<string> encendidas, CancellationToken ct)
        => await GuardarGrupoAsync(empresaId, CatalogoValidaciones.Todas.Select(v => v.Clave), encendidas, ct);

    public async Task GuardarEncendidasNominaAsync(
        int empresaId, IReadOnlyCollection<string> encendidas, CancellationToken ct)
        => await GuardarGrupoAsync(
            empresaId, CatalogoAlertasNomina.Todas.Select(a => a.Clave), encendidas, ct);

    private async Task GuardarGrupoAsync(
        int empresaId, IEnumerable<string> claves, IReadOnlyCollection<string> encendidas, CancellationToken ct)
    {
        var grupo = claves.ToList();
        var delGrupo = grupo.ToHashSet();

        var actuales = await _db.ValidacionesDesactivadas
            .Where(d => d.EmpresaId == empresaId)
            .ToListAsync(ct);

        // Only this group's rows are removed, so the other catalogue's disabled keys in the same
        // table are kept.
        _db.ValidacionesDesactivadas.RemoveRange(actuales.Where(d => delGrupo.Contains(d.Clave)));

        // Keys in encendidas that are outside the group are ignored. An empty encendidas turns off
        // the whole group.
        foreach (var clave in grupo.Where(c => !encendidas.Contains(c)))
            _db.ValidacionesDesactivadas.Add(new ValidacionDesactivada { EmpresaId = empresaId, Clave = clave });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Every query used for the fiscal year starts from this filter.
    /// </summary>
    private IQueryable<CfdiDescargado> Base(int empresaId)
        => _db.Cfdis
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.TipoComprobante != "T"
                    && c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga);
}
