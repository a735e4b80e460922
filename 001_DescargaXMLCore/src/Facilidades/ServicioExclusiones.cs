/*
 * Stores per company, fiscal year and obligation a mark that takes that obligation out of the
 * pending-items calculation, and reactivates marks from a month once a rule's income cap is
 * exceeded. Writes go through the shared AppDbContext: a mark is validated and upserted, deleted,
 * copied forward from the prior year, or rewritten by the cap review, and each method saves before
 * it asks the optional notifier to re-evaluate the affected sources. The cap review sets a
 * reactivation month and clears any acknowledgement, the acknowledgement call stamps who saw it,
 * and the cap reason text is built from the same income figures the review uses.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Facilidades;

/// <summary>
/// La marca de "no me aplica" por obligación y ejercicio, y los avisos de tope rebasado.
/// Un registro no evalúa el cumplimiento: quita la obligación del cálculo, con fecha y
/// autor.
/// </summary>
public class ServicioExclusiones
{
    /// <summary>
    /// Applies to the trimmed note in GuardarAsync and to the whole cap reason text in
    /// MotivoTopeAsync.
    /// </summary>
    public const int MaxNota = 500;

    /// <summary>Las fuentes donde la marca descuenta la obligación.</summary>
    public const FuentePendientes FuentesAfectadas =
        FuentePendientes.Declaraciones | FuentePendientes.DocumentosVigentes |
        FuentePendientes.ContabilidadElectronica | FuentePendientes.Facilidades;

    private readonly AppDbContext _db;
    private readonly IngresosCobrados _ingresos;
    private readonly TimeProvider _reloj;
    /// <summary>
    /// Optional: when null, saving still happens but no pending sources are re-evaluated.
    /// </summary>
    private readonly IAvisoPendientes? _aviso;

    public ServicioExclusiones(AppDbContext db, IngresosCobrados ingresos, TimeProvider reloj,
        IAvisoPendientes? aviso = null)
    {
        _db = db;
        _ingresos = ingresos;
        _reloj = reloj;
        _aviso = aviso;
    }

    /// <summary>
    /// Every creation, modification and acknowledgement timestamp is read in UTC from the injected
    /// TimeProvider.
    /// </summary>
    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Las marcas de cada empresa entre dos ejercicios.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<ExclusionVigente>>> VigentesAsync(
        IReadOnlyCollection<int> empresaIds, int ejercicioDesde, int ejercicioHasta, CancellationToken ct)
    {
        // Rows without a rule get the key "Otra" further down, so callers never see a null key.
        var filas = await _db.ExclusionesObligacion.AsNoTracking()
            .Where(e => empresaIds.Contains(e.EmpresaId) && e.Ejercicio >= ejercicioDesde && e.Ejercicio <= ejercicioHasta)
            .Select(e => new { e.EmpresaId, e.Obligacion, e.Ejercicio, Clave = e.Regla == null ? null : e.Regla.Clave,
                                e.Nota, e.ReactivadaDesdeMes })
            .ToListAsync(ct);

        // Toda empresa pedida trae su lista, vacía si no marcó nada.
        return empresaIds.Distinct().ToDictionary(id => id, id =>
            (IReadOnlyList<ExclusionVigente>)filas
                .Where(f => f.EmpresaId == id)
                .Select(f => new ExclusionVigente(f.Obligacion, f.Ejercicio, f.Clave ?? "Otra",
                    f.Nota, f.ReactivadaDesdeMes))
                .ToList());
    }

    /// <summary>
    /// Alta y edición de una marca.
    /// </summary>
    public async Task<ResultadoExclusion> GuardarAsync(DatosExclusion datos, int usuarioId, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == datos.EmpresaId)
            .Select(e => new { e.Rfc })
            .FirstOrDefaultAsync(ct);
        if (empresa is null)
            return new ResultadoExclusion(false, "La empresa no existe.");

        // A null month is allowed and means no reactivation; only a given month outside 1 to 12 is
        // rejected.
        if (datos.ReactivadaDesdeMes is { } m && (m < 1 || m > 12))
            return new ResultadoExclusion(false, "El mes de reactivación va de 1 a 12.");

        // A whitespace-only note is stored as null, and the length limit is checked after
        // trimming.
        var nota = string.IsNullOrWhiteSpace(datos.Nota) ? null : datos.Nota.Trim();
        if (nota is not null && nota.Length > MaxNota)
            return new ResultadoExclusion(false, $"La nota admite hasta {MaxNota} caracteres.");

        var regla = datos.ReglaFacilidadId is { } rid
            ? await _db.ReglasFacilidad.AsNoTracking().FirstOrDefaultAsync(r => r.Id == rid, ct)
            : null;

        // A rule id that was sent but not found is an error, while no rule id at all is a valid
        // mark with no rule.
        if (datos.ReglaFacilidadId is not null && regla is null)
            return new ResultadoExclusion(false, "La regla no existe.");

        var marca = await _db.ExclusionesObligacion.FirstOrDefaultAsync(e =>
            e.EmpresaId == datos.EmpresaId && e.Ejercicio == datos.Ejercicio
            && (int)e.Obligacion == (int)datos.Obligacion, ct);

        // La marca ya guardada con esta misma regla.
        var eraHuerfana = marca is not null && regla is not null && marca.ReglaFacilidadId == regla.Id;

        var error = ReglasExclusion.Validar(datos.Ejercicio, datos.Obligacion, empresa.Rfc, regla,
            nota, eraHuerfana);
        if (error is not null)
            return new ResultadoExclusion(false, error);

        // One mark exists per company, year and obligation; an existing one is edited in place,
        // with creation fields left untouched.
        if (marca is null)
        {
            marca = new ExclusionObligacion
            {
                EmpresaId = datos.EmpresaId,
                Ejercicio = datos.Ejercicio,
                Obligacion = datos.Obligacion,
                CreadoPorId = usuarioId,
                CreadoUtc = Ahora
            };
            _db.ExclusionesObligacion.Add(marca);
        }
        else
        {
            marca.ModificadoPorId = usuarioId;
            marca.ModificadoUtc = Ahora;
        }

        // Cambiar de qué mes o de qué regla arranca rearma el aviso; dejar la nota como
        // estaba no decide nada.
        if (marca.ReactivadaDesdeMes != datos.ReactivadaDesdeMes || marca.ReglaFacilidadId != datos.ReglaFacilidadId)
        {
            marca.ReactivadaPorTope = false;
            marca.TopeEnteradoPorId = null;
            marca.TopeEnteradoUtc = null;
        }

        marca.ReglaFacilidadId = datos.ReglaFacilidadId;
        marca.Nota = nota;
        marca.ReactivadaDesdeMes = datos.ReactivadaDesdeMes;
        await _db.SaveChangesAsync(ct);

        _aviso?.Reevaluar([datos.EmpresaId], FuentesAfectadas);
        return new ResultadoExclusion(true,
            $"{datos.Obligacion.Nombre()} {datos.Ejercicio}: no se evalúa.");
    }

    /// <summary>Quita la marca: la obligación se vuelve a evaluar.</summary>
    public async Task<ResultadoExclusion> QuitarAsync(int empresaId, int ejercicio, ObligacionEvaluada obligacion,
        CancellationToken ct)
    {
        var marca = await _db.ExclusionesObligacion.FirstOrDefaultAsync(e =>
            e.EmpresaId == empresaId && e.Ejercicio == ejercicio && e.Obligacion == obligacion, ct);
        // Removing nothing is reported as a failure, and no save or re-evaluation happens.
        if (marca is null)
            return new ResultadoExclusion(false, "No había nada marcado.");

        _db.ExclusionesObligacion.Remove(marca);
        await _db.SaveChangesAsync(ct);

        _aviso?.Reevaluar([empresaId], FuentesAfectadas);
        return new ResultadoExclusion(true, $"{obligacion.Nombre()} {ejercicio}: se vuelve a evaluar.");
    }

    /// <summary>El acuse de un tope rebasado.</summary>
    public async Task<ResultadoExclusion> EnteradoAsync(int empresaId, int ejercicio, ObligacionEvaluada obligacion,
        int usuarioId, CancellationToken ct)
    {
        var marca = await _db.ExclusionesObligacion.FirstOrDefaultAsync(e =>
            e.EmpresaId == empresaId && e.Ejercicio == ejercicio && e.Obligacion == obligacion, ct);
        // Only a mark that the cap review reactivated can be acknowledged; a manually set month
        // alone does not qualify.
        if (marca is null || !marca.ReactivadaPorTope)
            return new ResultadoExclusion(false, "No hay tope rebasado por confirmar.");

        // No sale del conteo: la obligación sigue excluida hasta su mes.
        marca.TopeEnteradoPorId = usuarioId;
        // Setting this timestamp is what drops the mark from the unacknowledged list returned by
        // RevisarTopesAsync.
        marca.TopeEnteradoUtc = Ahora;
        await _db.SaveChangesAsync(ct);

        // Only the facilities source changes, because the mark itself stays in place.
        _aviso?.Reevaluar([empresaId], FuentePendientes.Facilidades);
        return new ResultadoExclusion(true, "Listo: quedó registrado que ya lo viste.");
    }

    /// <summary>
    /// Copia a <paramref name="ejercicio"/> las marcas del ejercicio anterior que aún no tiene.
    /// </summary>
    public async Task<ResultadoExclusion> CopiarDelAnteriorAsync(int empresaId, int ejercicio, int usuarioId,
        CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.Rfc })
            .FirstOrDefaultAsync(ct);
        if (empresa is null)
            return new ResultadoExclusion(false, "La empresa no existe.");

        // The source rows are read without tracking; new entities are created below instead of
        // reusing them, so the old rows stay in their year.
        var fuente = await _db.ExclusionesObligacion.AsNoTracking()
            .Include(e => e.Regla)
            .Where(e => e.EmpresaId == empresaId && e.Ejercicio == ejercicio - 1)
            .ToListAsync(ct);

        if (fuente.Count == 0)
            return new ResultadoExclusion(false, $"No hay nada marcado en {ejercicio - 1}.");

        // Obligations already marked in the target year are skipped, so a repeated copy adds
        // nothing and never overwrites.
        var yaMarcadas = await _db.ExclusionesObligacion.AsNoTracking()
            .Where(e => e.EmpresaId == empresaId && e.Ejercicio == ejercicio)
            .Select(e => e.Obligacion)
            .ToListAsync(ct);

        var reglas = await _db.ReglasFacilidad.AsNoTracking()
            .Where(r => r.Ejercicio == ejercicio)
            .ToListAsync(ct);

        // Rules are matched by key and by the company's person type taken from its RFC within the
        // target year's catalog.
        var persona = ReglasExclusion.PersonaDe(empresa.Rfc);
        var ingresos = await _ingresos.ParaTopeAsync(empresaId, empresa.Rfc, ejercicio, ct);
        var copiadas = 0;
        var omitidas = new List<string>();
        foreach (var m in fuente.Where(e => !yaMarcadas.Contains(e.Obligacion)))
        {
            ReglaFacilidad? nueva = null;
            if (m.Regla is { } vieja)
            {
                // A mark without a rule is copied as is; a mark with a rule needs an equivalent
                // rule in the new catalog.
                nueva = reglas.FirstOrDefault(r => r.Clave == vieja.Clave && r.Persona == persona);

                if (nueva is null || !nueva.Activa || !nueva.Obligaciones.Incluye(m.Obligacion))
                {
                    omitidas.Add($"La regla {vieja.Clave} no está en el catálogo {ejercicio}; revísala.");
                    continue;
                }

                // With base EjercicioAnterior or Ambos, a prior-year income above the cap blocks
                // the copy. Example: cap 100, prior income 150, so the mark is omitted with a
                // message.
                if (nueva.BaseTope is (BaseTope.EjercicioAnterior or BaseTope.Ambos) &&
                    ingresos.EjercicioAnterior is { } anteriores &&
                    nueva.Tope is { } tope && anteriores > tope)
                {
                    omitidas.Add($"La regla {nueva.Clave} no aplica en {ejercicio}: los ingresos de " +
                                 $"{ejercicio - 1} pasan de {tope:N0}.");
                    continue;
                }
            }

            // ReactivadaDesdeMes and the cap flags are not carried over, so the new mark starts
            // fully excluded.
            _db.ExclusionesObligacion.Add(new ExclusionObligacion
            {
                EmpresaId = empresaId,
                Ejercicio = ejercicio,
                Obligacion = m.Obligacion,
                ReglaFacilidadId = nueva?.Id,
                Nota = m.Nota,
                CreadoPorId = usuarioId,
                CreadoUtc = Ahora
            });
            copiadas++;
        }

        // Nothing is saved or re-evaluated when every mark was skipped or omitted.
        if (copiadas > 0)
        {
            await _db.SaveChangesAsync(ct);
            _aviso?.Reevaluar([empresaId], FuentesAfectadas);
        }

        // The result counts as success only when at least one mark was copied, and the omission
        // reasons are appended either way.
        return new ResultadoExclusion(copiadas > 0,
            $"Se copiaron {copiadas} de {ejercicio - 1}." + (omitidas.Count > 0 ? " " + string.Join(" ", omitidas) : ""));
    }

    public async Task<string?> ResumenAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        var marcadas = await _db.ExclusionesObligacion.AsNoTracking()
            .Where(e => e.EmpresaId == empresaId && e.Ejercicio == ejercicio)
            .OrderBy(e => e.Obligacion)
            .Select(e => new { e.Obligacion, Clave = e.Regla == null ? null : e.Regla.Clave })
            .ToListAsync(ct);

        // Null means the year has no marks, as opposed to an empty sentence.
        if (marcadas.Count == 0)
            return null;

        var nombres = marcadas.Select(f => f.Obligacion.Nombre()).ToList();
        // Names joined in Spanish style: ["A", "B", "C"] gives "A, B y C", and a single name is
        // used alone.
        var lista = nombres.Count == 1 ? nombres[0] : string.Join(", ", nombres.Take(nombres.Count - 1)) + " y " + nombres[^1];
        // "Otra" sorts last because false orders before true; the other keys follow in ordinal
        // order.
        var motivos = string.Join(", ", marcadas.Select(f => f.Clave ?? "Otra").Distinct()
            .OrderBy(c => c == "Otra")
            .ThenBy(c => c, StringComparer.Ordinal));
        // The verb becomes plural ("no se evalúan") when more than one obligation is marked.
        return $"{ejercicio}: {lista} no se evalúa{(marcadas.Count > 1 ? "n" : "")} ({motivos}).";
    }

    /// <summary>
    /// Reactiva desde su mes las marcas cuya regla rebasó el tope y devuelve las que
    /// nadie ha confirmado.
    /// </summary>
    public async Task<IReadOnlyList<ExclusionObligacion>> RevisarTopesAsync(int empresaId, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.Rfc })
            .FirstOrDefaultAsync(ct);
        if (empresa is null)
            return [];

        // Loaded with tracking, so the changes in the loop are saved by SaveChangesAsync below;
        // marks without a rule are not checked.
        var candidatas = await _db.ExclusionesObligacion
            .Include(e => e.Regla)
            .Where(e => e.EmpresaId == empresaId && e.ReglaFacilidadId != null)
            .ToListAsync(ct);

        var ingresos = new Dictionary<int, IngresosTope>();
        var titulada = false;
        foreach (var m in candidatas)
        {
            // Income is fetched once per fiscal year and reused for every mark of that year.
            if (!ingresos.TryGetValue(m.Ejercicio, out var ing))
                ingresos[m.Ejercicio] = ing = await _ingresos.ParaTopeAsync(empresaId, empresa.Rfc, m.Ejercicio, ct);

            if (ReglasExclusion.MesReactivacion(m.Regla!, ing) is not { } mes)
                continue;

            // An earlier or equal month already stored is kept. Example: stored 5, computed 7, so
            // it is skipped; stored 9 or null, computed 7, so it becomes 7 and the acknowledgement
            // is cleared.
            if (m.ReactivadaDesdeMes is { } ya && ya <= mes)
                continue;

            m.ReactivadaDesdeMes = mes;
            m.ReactivadaPorTope = true;
            m.TopeEnteradoPorId = null;
            m.TopeEnteradoUtc = null;
            titulada = true;
        }

        if (titulada)
        {
            await _db.SaveChangesAsync(ct);
            // Only declarations and electronic accounting are re-evaluated here, not the full set
            // in FuentesAfectadas.
            _aviso?.Reevaluar([empresaId],
                FuentePendientes.Declaraciones | FuentePendientes.ContabilidadElectronica);
        }

        // Includes marks reactivated on earlier runs that are still unacknowledged, not only those
        // changed now.
        return candidatas.Where(e => e.ReactivadaPorTope && e.TopeEnteradoUtc is null).ToList();
    }

    /// <summary>
    /// El motivo del tope rebasado, en español y recortado a <see cref="MaxNota"/>.
    /// </summary>
    public async Task<string> MotivoTopeAsync(Empresa empresa, ExclusionObligacion ex, CancellationToken ct)
    {
        var es = CultureInfo.GetCultureInfo("es-MX");
        // The null-forgiving operators require a mark whose rule is loaded and whose rule has a
        // cap.
        var regla = ex.Regla!;
        var ingresos = await _ingresos.ParaTopeAsync(empresa.Id, empresa.Rfc, ex.Ejercicio, ct);

        // Without a stored month the text names month 1.
        var mesAviso = VentanaPendientes.NombreMes(ex.ReactivadaDesdeMes ?? 1);
        var tope = regla.Tope!.Value;

        string cifra;
        var verbo = "arriba del tope de";
        // The prior-year reason wins when it applies, and the current-year running total is used
        // only otherwise.
        if (regla.BaseTope is BaseTope.EjercicioAnterior or BaseTope.Ambos &&
            ingresos.EjercicioAnterior is { } anterior && anterior > tope)
        {
            cifra = $"Ingresos {ex.Ejercicio - 1}: ${anterior.ToString("N0", es)}";
        }
        else
        {
            var acumulado = 0m;
            var mes = 0;
            // Finds the first month whose running total passes the cap. Example: cap 100 with
            // months 40, 50, 30 reaches 120 in March, so mes is 3.
            for (var i = 0; i < 12; i++)
            {
                acumulado += ingresos.MesesActual[i];
                if (acumulado > tope)
                {
                    mes = i + 1;
                    break;
                }
            }

            // Mes stays 0 when no month crosses the cap, and acumulado is then the full
            // twelve-month sum.
            if (mes > 0)
            {
                cifra = $"Ingresos {ex.Ejercicio} a {VentanaPendientes.NombreMes(mes)}: ${acumulado.ToString("N0", es)}";
            }
            else
            {
                // A la fecha no rebasa: el aviso puede llegar de un mes en que todavía no se
                // cruza el tope, y decir "ingresos arriba del tope" sería mentira.
                cifra = $"Ingresos {ex.Ejercicio} a la fecha: ${acumulado.ToString("N0", es)}";
                verbo = "el tope se rebasó antes, de";
            }
        }

        // Amounts use es-MX formatting with no decimals, and the text is cut to MaxNota.
        return TextoPendiente.Recortar(cifra + ", " + verbo + $" ${tope.ToString("N0", es)} ({regla.Clave}). " +
                $"{ex.Obligacion.Nombre()} se evalúa desde {mesAviso}.", MaxNota);
    }
}
