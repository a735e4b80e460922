using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Matriz de presentación (empresa × periodo, por familia) y detalle de celda, leídos del
/// historial acumulado. No toca el portal SAT.
/// </summary>
public class ServicioDeclaraciones
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;
    private readonly DocumentosAlmacen _documentos;

    public ServicioDeclaraciones(AppDbContext db, TimeProvider reloj, DocumentosAlmacen? documentos = null)
    {
        _db = db;
        _reloj = reloj;
        // Without a store, one built from the same context is used, so the dependency is never
        // null.
        _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    /// <summary>
    /// Tipo de documento del portal con el que se registran las consultas de la familia:
    /// mensual, DIOT o, en cualquier otro caso, anual.
    /// </summary>
    public static Dominio.TipoDocumentoPortalSat TipoIntento(Dominio.FamiliaDeclaracion f) =>
        f switch
        {
            Dominio.FamiliaDeclaracion.Mensual => Dominio.TipoDocumentoPortalSat.DeclaracionMensual,
            Dominio.FamiliaDeclaracion.Diot => Dominio.TipoDocumentoPortalSat.Diot,
            _ => Dominio.TipoDocumentoPortalSat.DeclaracionAnual,
        };

    /// <summary>Fecha de hoy según la hora de México.</summary>
    private DateOnly HoyMexico() =>
        DateOnly.FromDateTime(PortalSat.HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// Columnas de la matriz: meses del ejercicio en mensuales/DIOT; ejercicio y los cuatro
    /// anteriores en anuales.
    /// </summary>
    private static IReadOnlyList<(int ejercicio, int periodo)> Columnas(Dominio.FamiliaDeclaracion familia, int anio) =>
        familia != Dominio.FamiliaDeclaracion.Anual
            ? Enumerable.Range(1, 12).Select(m => (anio, m)).ToList()
            : Enumerable.Range(anio - 4, 5).Select(e => (e, 0)).ToList();

    /// <summary>Renglones de la matriz para el ejercicio y la familia dados, por empresas.</summary>
    public async Task<IReadOnlyList<FilaDeclaraciones>> TablaAsync(
        IReadOnlyList<int> empresaIds, Dominio.FamiliaDeclaracion familia, int anio, CancellationToken ct)
    {
        // An empty id list means every active company. Inactive companies never appear, even when
        // asked for by id. Ordering by name and then Id keeps the row order stable when two
        // companies share a name.
        var empresas = await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa)
            .Where(e => empresaIds.Count == 0 || empresaIds.Contains(e.Id))
            .OrderBy(e => e.RazonSocial).ThenBy(e => e.Id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);
        // With no companies, the remaining queries are skipped.
        if (empresas.Count == 0) return [];

        var ids = empresas.Select(e => e.Id).ToList();
        // Annual columns use periodo 0. For anio 2024 they run 2020..2024, so minEj is 2020 and
        // maxEj is 2024. Every other family has minEj = maxEj = anio.
        var columnas = Columnas(familia, anio);
        var minEj = columnas.Min(c => c.ejercicio);
        var maxEj = columnas.Max(c => c.ejercicio);

        // Obligations of all families are loaded because tieneObligacion looks at any family.
        var obligaciones = await _db.ObligacionesFiscales.AsNoTracking()
            .Where(o => ids.Contains(o.EmpresaId))
            .Select(o => new ObligacionFila(o.EmpresaId, o.Familia, o.FechaInicio, o.Descripcion))
            .ToListAsync(ct);

        var declaraciones = await _db.DeclaracionesSat.AsNoTracking()
            .Where(d => ids.Contains(d.EmpresaId) && d.Familia == familia && d.Ejercicio >= minEj && d.Ejercicio <= maxEj)
            .Select(d => new DeclaracionFila(d.Id, d.EmpresaId, d.Ejercicio, d.Periodo, d.NumeroOperacion,
                d.TipoDeclaracion, d.FechaPresentacion, d.ImporteACargo, d.EstadoPago, d.LineaCaptura,
                d.EstatusSat, d.Origen, d.AvisoDocumentos))
            .ToListAsync(ct);

        // Consultas al portal que cubren los ejercicios de las columnas.
        var intentos = await IntentosAsync(ids, familia, minEj, maxEj, ct);

        // Registros de exclusión de la obligación de la familia en esos ejercicios.
        var exclusiones = await ExclusionesAsync(ids, familia, minEj, maxEj, ct);

        // Today is read once, so every cell of the table is judged against the same date.
        var hoy = HoyMexico();
        var filas = new List<FilaDeclaraciones>();
        foreach (var e in empresas)
        {
            // This counts obligations of any family, while vigentes holds only this family, so a
            // company can have an obligation yet no obligation in force here.
            var tieneObligacion = obligaciones.Any(o => o.EmpresaId == e.Id);
            var vigentes = VigentesDe(obligaciones, e.Id, familia);

            var celdas = new List<CeldaDeclaracion>();
            foreach (var (ejercicio, periodo) in columnas)
            {
                // Cada celda se evalúa contra la fecha de hoy en México.
                var entrada = ArmarEntrada(e.Id, e.Rfc, familia, ejercicio, periodo, tieneObligacion, vigentes,
                    declaraciones.Where(d => d.EmpresaId == e.Id && d.Ejercicio == ejercicio && d.Periodo == periodo), intentos) with
                { Exclusion = ExclusionDe(exclusiones, e.Id, familia, ejercicio, periodo) };
                var evaluacion = EvaluadorDeclaraciones.Evaluar(entrada, hoy);
                celdas.Add(new CeldaDeclaracion(ejercicio, periodo,
                    evaluacion,
                    EvaluadorDeclaraciones.Enlace(e.Id, familia, ejercicio, periodo),
                    // Si alguna declaración de la celda trae aviso de documentos.
                    entrada.Declaraciones.Any(d => !string.IsNullOrWhiteSpace(d.AvisoDocumentos))));
            }

            filas.Add(new FilaDeclaraciones(e.Id, e.Rfc, e.RazonSocial, celdas));
        }
        return filas;
    }

    /// <summary>
    /// Consultas terminadas (exitosas o fallidas) del tipo de documento de la familia, con
    /// periodo completo, que tocan el rango de ejercicios dado.
    /// </summary>
    private Task<List<IntentoFila>> IntentosAsync(
        IReadOnlyList<int> ids, Dominio.FamiliaDeclaracion familia, int minEjercicio, int maxEjercicio, CancellationToken ct)
    {
        var tipo = TipoIntento(familia);
        // Only finished attempts (Exitoso or Fallido with TerminadoUtc set) and fully bounded ones
        // are kept, which is what makes the `!.Value` reads below hold. The year test is an
        // overlap: an attempt spanning 2021–2023 is kept for columns 2020–2024 because 2023 >=
        // 2020 and 2021 <= 2024.
        return _db.IntentosPortalSat.AsNoTracking()
            .Where(i => ids.Contains(i.EmpresaId) && i.TipoDocumento == tipo
                && (i.Estado == Dominio.EstadoIntentoPortalSat.Exitoso || i.Estado == Dominio.EstadoIntentoPortalSat.Fallido)
                && i.TerminadoUtc != null && i.Ejercicio != null && i.PeriodoDesde != null && i.PeriodoHasta != null
                && i.Ejercicio >= minEjercicio && (i.EjercicioDesde ?? i.Ejercicio) <= maxEjercicio)
            .Select(i => new IntentoFila(i.Id, i.EmpresaId, i.Ejercicio!.Value, i.EjercicioDesde,
                i.PeriodoDesde!.Value, i.PeriodoHasta!.Value, i.Estado, i.TerminadoUtc!.Value, i.Mensaje))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Registros de exclusión de la obligación de la familia dentro del rango de ejercicios
    /// dado, con la clave de su regla.
    /// </summary>
    private Task<List<ExclusionFila>> ExclusionesAsync(
        IReadOnlyList<int> ids, Dominio.FamiliaDeclaracion familia, int minEjercicio, int maxEjercicio, CancellationToken ct)
    {
        var obligacion = EvaluadorDeclaraciones.Obligacion(familia);
        return _db.ExclusionesObligacion.AsNoTracking()
            .Where(e => ids.Contains(e.EmpresaId) && e.Obligacion == obligacion
                && e.Ejercicio >= minEjercicio && e.Ejercicio <= maxEjercicio)
            .Select(e => new ExclusionFila(e.EmpresaId, e.Ejercicio, e.Obligacion, e.Regla != null ? (string?)e.Regla.Clave : null, e.Nota, e.ReactivadaDesdeMes))
            .ToListAsync(ct);
    }

    /// <summary>
    /// La exclusión de la empresa que aplica a la celda, según las reglas de exclusión.
    /// </summary>
    private static ExclusionVigente? ExclusionDe(
        List<ExclusionFila> filas, int empresaId, Dominio.FamiliaDeclaracion familia, int ejercicio, int periodo) =>
        ReglasExclusion.Aplicable(
            filas.Where(f => f.EmpresaId == empresaId)
                .Select(f => new ExclusionVigente(f.Obligacion, f.Ejercicio, f.Clave ?? "Otra", f.Nota, f.ReactivadaDesdeMes)),
            EvaluadorDeclaraciones.Obligacion(familia), ejercicio, periodo);

    /// <summary>
    /// Obligaciones de la empresa en la familia, todas.
    /// </summary>
    private static List<ObligacionFila> VigentesDe(List<ObligacionFila> obligaciones, int empresaId, Dominio.FamiliaDeclaracion familia) =>
        [.. obligaciones.Where(o => o.EmpresaId == empresaId && o.Familia == familia)];

    /// <summary>
    /// Arma la entrada de regla de una celda a partir de las declaraciones del historial y la
    /// consulta más reciente que cubre el periodo.
    /// </summary>
    private static EntradaCelda ArmarEntrada(
        int empresaId, string rfc, Dominio.FamiliaDeclaracion familia, int ejercicio, int periodo, bool tieneLeidas,
        List<ObligacionFila> vigentes, IEnumerable<DeclaracionFila> declaraciones, List<IntentoFila> intentos)
    {
        // Summaries run from earliest to latest filing, with Id breaking ties so the order is
        // deterministic.
        var resumenes = declaraciones.OrderBy(d => d.FechaPresentacion).ThenBy(d => d.Id)
            .Select(d => new DeclaracionResumen(d.Id, d.NumeroOperacion, d.TipoDeclaracion, d.FechaPresentacion,
                d.ImporteACargo, d.EstadoPago, d.LineaCaptura, d.EstatusSat, d.Origen, d.AvisoDocumentos)).ToList();

        // Picks the latest finished query whose span holds the cell: ejercicio within
        // [EjercicioDesde ?? Ejercicio, Ejercicio] and periodo within [PeriodoDesde,
        // PeriodoHasta]. The period bounds apply to every year of the span. Ties on TerminadoUtc
        // go to the higher Id, so a later failure outranks an earlier success.
        var consulta = intentos
            .Where(i => i.EmpresaId == empresaId
                && (i.EjercicioDesde ?? i.Ejercicio) <= ejercicio && ejercicio <= i.Ejercicio
                && i.PeriodoDesde <= periodo && periodo <= i.PeriodoHasta)
            .OrderByDescending(i => i.TerminadoUtc).ThenByDescending(i => i.Id)
            .FirstOrDefault();

        // Exclusion is always passed as null here. Both callers fill it afterwards with `with`, so
        // a new caller must do the same or the cell is evaluated as not excluded.
        return new EntradaCelda(empresaId, rfc, familia, ejercicio, periodo, tieneLeidas,
            vigentes.Select(o => new ObligacionVigente(familia, o.FechaInicio, o.Descripcion)).ToList(),
            resumenes,
            consulta is null ? null : new ConsultaPeriodo(consulta.TerminadoUtc, consulta.Estado == Dominio.EstadoIntentoPortalSat.Exitoso, consulta.Mensaje),
            null);
    }

    /// <summary>Detalle de una celda: declaraciones con sus documentos, la evaluación y las
    /// obligaciones vigentes al cierre del periodo.</summary>
    public async Task<DetalleCelda?> DetalleAsync(
        int empresaId, Dominio.FamiliaDeclaracion familia, int ejercicio, int periodo, CancellationToken ct)
    {
        var e = await _db.Empresas.AsNoTracking()
            .Where(x => x.Id == empresaId)
            .Select(x => new { x.Id, x.Rfc, x.RazonSocial })
            .FirstOrDefaultAsync(ct);
        if (e is null) return null;

        var obligaciones = await _db.ObligacionesFiscales.AsNoTracking()
            .Where(o => o.EmpresaId == empresaId)
            .Select(o => new ObligacionFila(o.EmpresaId, o.Familia, o.FechaInicio, o.Descripcion))
            .ToListAsync(ct);
        var declaraciones = await _db.DeclaracionesSat.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId && d.Familia == familia && d.Ejercicio == ejercicio && d.Periodo == periodo)
            .Select(d => new DeclaracionFila(d.Id, d.EmpresaId, d.Ejercicio, d.Periodo, d.NumeroOperacion,
                d.TipoDeclaracion, d.FechaPresentacion, d.ImporteACargo, d.EstadoPago, d.LineaCaptura,
                d.EstatusSat, d.Origen, d.AvisoDocumentos))
            .ToListAsync(ct);

        var idsDecl = declaraciones.Select(d => d.Id).ToList();
        var documentos = await _db.Set<Dominio.DocumentoDeclaracion>().AsNoTracking()
            .Where(d => idsDecl.Contains(d.DeclaracionSatId))
            .Select(d => new { d.Id, d.DeclaracionSatId, d.TipoDocumento })
            .ToListAsync(ct);

        // The range is narrowed to the single ejercicio. The overlap test still keeps multi-year
        // attempts that include it.
        var intentos = await IntentosAsync([empresaId], familia, ejercicio, ejercicio, ct);
        var exclusion = await ExclusionesAsync([empresaId], familia, ejercicio, ejercicio, ct);
        var vigentes = VigentesDe(obligaciones, empresaId, familia);

        // Like the table, tieneLeidas counts obligations of any family.
        var entrada = ArmarEntrada(empresaId, e.Rfc, familia, ejercicio, periodo, obligaciones.Count > 0,
            vigentes, declaraciones, intentos) with { Exclusion = ExclusionDe(exclusion, empresaId, familia, ejercicio, periodo) };
        var evaluacion = EvaluadorDeclaraciones.Evaluar(entrada, HoyMexico());

        // This is the last day of the period: 2024-02 gives 2024-02-29, and annual gives
        // 2024-12-31. Outside the annual family, periodo must be 1–12 or DaysInMonth throws.
        var finPeriodo = familia == Dominio.FamiliaDeclaracion.Anual
            ? new DateOnly(ejercicio, 12, 31)
            : new DateOnly(ejercicio, periodo, DateTime.DaysInMonth(ejercicio, periodo));
        var detalles = entrada.Declaraciones.Select(r =>
        {
            // Each declaration's documents are listed by type and then Id.
            var documentosDeclaracion = documentos
                .Where(d => d.DeclaracionSatId == r.Id)
                .OrderBy(d => d.TipoDocumento).ThenBy(d => d.Id)
                .Select(d => new DocumentoListado(d.Id, d.TipoDocumento))
                .ToList();
            return new DeclaracionDetalle(r, documentosDeclaracion);
        }).ToList();

        return new DetalleCelda(e.Id, e.Rfc, e.RazonSocial, familia, ejercicio, periodo, evaluacion,
            detalles,
            vigentes.Where(o => !o.FechaInicio.HasValue || o.FechaInicio.Value <= finPeriodo)
                .Select(o => o.Descripcion).ToList());
    }

    /// <summary>Empresa a la que pertenece el documento, para el control de acceso antes de
    /// entregarlo.</summary>
    public Task<int?> EmpresaIdDeDocumentoAsync(int documentoId, CancellationToken ct) =>
        _db.Set<Dominio.DocumentoDeclaracion>().AsNoTracking()
            .Where(d => d.Id == documentoId)
            .Select(d => (int?)d.DeclaracionSat!.EmpresaId)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// PDF del documento almacenado, con un nombre armado con el RFC, la familia, el periodo,
    /// el número de operación de la declaración y el tipo de documento.
    /// </summary>
    public async Task<DescargaPdf?> ObtenerPdfAsync(int documentoId, CancellationToken ct)
    {
        var doc = await _db.Set<Dominio.DocumentoDeclaracion>().AsNoTracking()
            .Where(d => d.Id == documentoId)
            .Select(d => new { d.ArchivoId, d.TipoDocumento, d.DeclaracionSat!.NumeroOperacion,
                d.DeclaracionSat.Familia, d.DeclaracionSat.Ejercicio, d.DeclaracionSat.Periodo,
                d.DeclaracionSat.Empresa.Rfc })
            .FirstOrDefaultAsync(ct);
        // A missing document returns null before the store is read.
        if (doc is null) return null;
        // Periods are zero-padded: ejercicio 2024 and periodo 3 give "2024-03", and annual filings
        // give "2024-00". Familia and TipoDocumento appear by their enum names.
        var nombre = $"{doc.Rfc}_{doc.Familia}_{doc.Ejercicio:D4}-{doc.Periodo:D2}_{doc.NumeroOperacion}_{doc.TipoDocumento}.pdf";
        var lectura = await _documentos.LeerAsync(doc.ArchivoId, ct);
        return new DescargaPdf(nombre, lectura);
    }

    /// <summary>Renglón de obligación (de la empresa, de la familia) como filas de datos.</summary>
    private sealed record ObligacionFila(int EmpresaId, Dominio.FamiliaDeclaracion? Familia, DateOnly? FechaInicio, string Descripcion);

    /// <summary>Renglón de declaración presentada como filas de datos, con las columnas que
    /// el árbol y la muestra usan.</summary>
    private sealed record DeclaracionFila(
        int Id, int EmpresaId, int Ejercicio, int Periodo, string NumeroOperacion, string TipoDeclaracion,
        DateTime FechaPresentacion, decimal ImporteACargo, Dominio.EstadoPagoDeclaracion EstadoPago,
        string LineaCaptura, string EstatusSat, Dominio.OrigenLote Origen, string AvisoDocumentos);

    /// <summary>Consulta del portal (intento) como fila de datos.</summary>
    private sealed record IntentoFila(
        int Id, int EmpresaId, int Ejercicio, int? EjercicioDesde, int PeriodoDesde, int PeriodoHasta,
        Dominio.EstadoIntentoPortalSat Estado, DateTime TerminadoUtc, string? Mensaje);

    /// <summary>Registro de exclusión como fila de datos (con su clave de regla).</summary>
    private sealed record ExclusionFila(
        int EmpresaId, int Ejercicio, Facilidades.ObligacionEvaluada Obligacion, string? Clave,
        string? Nota, int? ReactivadaDesdeMes);
}
