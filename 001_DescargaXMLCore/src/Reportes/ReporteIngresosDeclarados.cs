/*
 * Builds a monthly income report for one company and year by comparing what its monthly
 * declarations report against the income CFDI it issued. GenerarAsync loads the company, the
 * year's monthly declarations with their income rows, which declarations have a PDF, and the
 * year's CFDI. It then classifies each of the 12 months into one state. ResolucionesAsync takes
 * that result and, for months whose nominal income does not match, looks up the related pending
 * items and their latest user resolution.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// Lo que se declaró de ingresos en el ISR mensual, cruzado contra lo que el sistema ha bajado de CFDI.
public sealed class ReporteIngresosDeclarados
{
    /// <summary>
    /// Only stores the context it is given; nothing in this class disposes it.
    /// </summary>
    private readonly AppDbContext _db;
    public ReporteIngresosDeclarados(AppDbContext db) { _db = db; }

    /// Ejercicios sobre los que hay rastro de una declaración mensual.
    public async Task<IReadOnlyList<int>> EjerciciosAsync(int empresaId, CancellationToken ct) =>
        await _db.DeclaracionesSat
            .Where(d => d.EmpresaId == empresaId && d.Familia == FamiliaDeclaracion.Mensual)
            .Select(d => d.Ejercicio).Distinct().OrderByDescending(x => x).ToListAsync(ct);

    /// De las declaraciones de un mes, la más reciente que trae la sección de ingresos.
    public static DeclaracionSat? Elegir(IEnumerable<DeclaracionSat> delMes) =>
        delMes.Where(d => d.IngresosLeidos != EstadoIngresosDeclaracion.SinSeccion)
              .OrderByDescending(d => d.FechaPresentacion)
              .ThenByDescending(d => d.PrimeraVezUtc)
              .ThenByDescending(d => d.NumeroOperacion, StringComparer.Ordinal)
              .ThenByDescending(d => d.Id)
              .FirstOrDefault();

    /// <summary>
    /// Returns null both for a year outside 2000–2100 and for an unknown company, so a caller
    /// cannot tell those cases apart.
    /// </summary>
    public async Task<ResultadoIngresosDeclarados?> GenerarAsync(
        int empresaId, int ejercicio, DateOnly hoy, CancellationToken ct)
    {
        if (ejercicio < 2000 || ejercicio > 2100) return null;

        // Only Id, Rfc and RazonSocial are fetched; the RFC also decides soloFisica below.
        var e = await _db.Empresas.AsNoTracking().Where(x => x.Id == empresaId)
            .Select(x => new { x.Id, x.Rfc, x.RazonSocial }).FirstOrDefaultAsync(ct);
        if (e == null) return null;
        var persona = ServicioIngresosDeclaracion.PersonaDe(e.Rfc);
        var soloFisica = persona == TipoPersona.Fisica;

        // Ingresos is included because the rows of the chosen declaration are read later, after
        // the query has run.
        var declaraciones = await _db.DeclaracionesSat.AsNoTracking()
            .Include(d => d.Ingresos)
            .Where(d => d.EmpresaId == e.Id && d.Familia == FamiliaDeclaracion.Mensual && d.Ejercicio == ejercicio)
            .ToListAsync(ct);

        // Ids of declarations that have a document of type Declaracion; a month whose chosen
        // declaration is not in this set ends as SinPdf.
        var conPdf = (await _db.DocumentosDeclaracion.AsNoTracking()
                .Where(x => x.TipoDocumento == TipoDocumentoDeclaracion.Declaracion
                            && x.DeclaracionSat.EmpresaId == e.Id && x.DeclaracionSat.Ejercicio == ejercicio)
                .Select(x => x.DeclaracionSatId).ToListAsync(ct))
            .ToHashSet();

        // For 2024 the range is 2024-01-01 to 2024-12-31 at midnight.
        var ini = new DateTime(ejercicio, 1, 1);
        var fin = ini.AddYears(1).AddDays(-1);
        // Only type "I" CFDI whose issuer RFC is the company's own are counted; the flow date is
        // computed in memory after ToListAsync, on a throwaway CfdiDescargado holding only the
        // three fields it needs.
        var sql = (await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == e.Id && c.RfcEmisor == e.Rfc && c.TipoComprobante == "I")
                .PorPeriodoFlujo(ini, fin)
                .Select(c => new { c.Fecha, c.FechaPago, c.TipoComprobante, c.Subtotal, c.Moneda, c.TipoCambio, c.EsCancelado })
                .ToListAsync(ct))
            .Select(c => new
            {
                Flujo = new CfdiDescargado
                    { Fecha = c.Fecha, FechaPago = c.FechaPago, TipoComprobante = c.TipoComprobante }.FechaFlujo(),
                c.Subtotal, c.Moneda, c.TipoCambio, c.EsCancelado
            })
            .ToList();

        var meses = new List<MesIngresos>(12);
        for (int mes = 1; mes <= 12; mes++)
        {
            // Months are matched by Month alone, so each of the 12 passes rescans the whole list.
            var delMes = sql.Where(c => c.Flujo.Month == mes).ToList();
            var validos = delMes.Where(c => !c.EsCancelado).ToList();
            // Los CFDI cuya moneda no se sabe llevar a MXN se cuentan aparte.
            var mxn = validos.Select(c => ConversionMoneda.AMxn(c.Subtotal, c.Moneda, c.TipoCambio)).ToList();
            // Cancelled CFDI add to the cancelled count but not to the sum. Amounts with no MXN
            // value are left out of the sum and counted separately. The sum is rounded to whole
            // pesos away from zero, e.g. 1234.50 becomes 1235.
            var resumenSql = new XmlMes(Math.Round(mxn.Where(x => x.HasValue).Sum(x => x!.Value), 0, MidpointRounding.AwayFromZero), validos.Count,
                                   delMes.Count(c => c.EsCancelado), mxn.Count(x => !x.HasValue));

            // Un mes que aún no termina no tiene declaración.
            if (new DateOnly(ejercicio, mes, 1).AddMonths(1) > hoy)
            {
                // With hoy on 15 March 2024, March's first day plus one month is 1 April, later
                // than hoy, so March and every later month are Futuro while February is evaluated.
                // The CFDI summary is still reported.
                meses.Add(new MesIngresos(mes, EstadoMesIngresos.Futuro, null, null, null,
                    Vacio, Vacio, null, null, resumenSql));
                continue;
            }

            var sentadas = declaraciones.Where(d => d.Periodo == mes).ToList();
            // When declarations exist for the month but all lack the income section, Elegir
            // returns null and the month is marked Sustituida rather than SinDeclaracion.
            DeclaracionSat? d = Elegir(sentadas);
            if (d == null)
            {
                meses.Add(new MesIngresos(mes,
                    sentadas.Count == 0 ? EstadoMesIngresos.SinDeclaracion : EstadoMesIngresos.Sustituida,
                    null, null, null, Vacio, Vacio, null, null, resumenSql));
                continue;
            }
            var u = new DeclaracionUsada(d.Id, d.NumeroOperacion, d.FechaPresentacion, d.TipoDeclaracion);

            // Priority order: a missing PDF wins, then a natural-person RFC, then the read state
            // of the declaration; any read state other than Leidos or NoCuadra becomes SinLeer.
            EstadoMesIngresos euso = !conPdf.Contains(d.Id)
                ? EstadoMesIngresos.SinPdf
                : soloFisica ? EstadoMesIngresos.PersonaFisica
                : d.IngresosLeidos switch
                {
                    EstadoIngresosDeclaracion.Leidos => EstadoMesIngresos.Leido,
                    EstadoIngresosDeclaracion.NoCuadra => EstadoMesIngresos.NoCuadra,
                    _ => EstadoMesIngresos.SinLeer
                };
            // Every non-Leido state carries the declaration used and its IngresosMotivo but no
            // amounts.
            if (euso != EstadoMesIngresos.Leido)
            {
                meses.Add(new MesIngresos(mes, euso, u, d.IngresosMotivo, null, Vacio, Vacio, null, null, resumenSql));
                continue;
            }

            var renglones = d.Ingresos.OrderBy(i => i.Orden).ToList();
            var fac = renglones.FirstOrDefault(i => i.Tipo == TipoIngresoDeclarado.Facturados);
            // A declaration marked as read but lacking the invoiced-income row is downgraded to
            // SinLeer with a fixed reason.
            if (fac == null)
            {
                meses.Add(new MesIngresos(mes, EstadoMesIngresos.SinLeer, u,
                    "La declaración no trae el renglón de ingresos facturados.", null, Vacio, Vacio, null, null, resumenSql));
                continue;
            }
            // Nominal income stays null when there is no Nominales row; FacturasVigentes comes
            // from the invoiced-income row.
            meses.Add(new MesIngresos(mes, EstadoMesIngresos.Leido, u, null, fac.Importe,
                Sumar(renglones, TipoIngresoDeclarado.ADisminuir), Sumar(renglones, TipoIngresoDeclarado.Adicional),
                renglones.FirstOrDefault(i => i.Tipo == TipoIngresoDeclarado.Nominales)?.Importe, fac.FacturasVigentes, resumenSql));
        }

        // The two concept lists give every concept name that appears in any month, for deductions
        // and for additional income.
        return new ResultadoIngresosDeclarados(e.Id, e.Rfc, e.RazonSocial, ejercicio, meses,
            Conceptos(meses, m => m.Disminuir), Conceptos(meses, m => m.Adicionales));
    }

    /// <summary>
    /// Rows with the same Concepto are added together, e.g. two rows of 100 and 50 give 150.
    /// </summary>
    private static IReadOnlyDictionary<string, decimal> Sumar(IEnumerable<IngresoDeclaracion> renglones, TipoIngresoDeclarado tipo) =>
        renglones.Where(i => i.Tipo == tipo)
                 .GroupBy(i => i.Concepto)
                 .ToDictionary(g => g.Key, g => g.Sum(i => i.Importe));

    /// <summary>
    /// One shared empty dictionary for months without read amounts; this class never writes to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> Vacio = new Dictionary<string, decimal>();

    /// <summary>
    /// Distinct keeps first-seen order, so concepts follow month order starting from January.
    /// </summary>
    private static IReadOnlyList<string> Conceptos(IEnumerable<MesIngresos> meses,
        Func<MesIngresos, IReadOnlyDictionary<string, decimal>> de) =>
        meses.SelectMany(m => de(m).Keys).Distinct().ToList();

    /// Añade al resultado cómo quedó cada mes cuyos ingresos nominales no coinciden.
    public async Task<ResultadoIngresosDeclarados> ResolucionesAsync(ResultadoIngresosDeclarados r, CancellationToken ct)
    {
        var conDiferencia = r.Meses.Where(m => m.NominalesNoCoinciden).ToList();
        // With no mismatched months the result is returned with an empty list and no queries are
        // run.
        if (conDiferencia.Count == 0) return r with { Resoluciones = Array.Empty<ResolucionMes>() };
        // Each tuple holds the month, its nominal difference and the pending-item key built from
        // year, month and difference.
        var claves = conDiferencia.Select(m => (m.Mes, m.DiferenciaNominales!.Value,
            ReglaIngresosNominales.Clave(r.Ejercicio, m.Mes, m.DiferenciaNominales.Value))).ToList();
        var clavesTexto = claves.Select(x => x.Item3).ToList();

        // Closed pending items are excluded, so a month whose only item is closed ends as
        // SinEvaluar.
        var todos = await _db.Pendientes.AsNoTracking()
            .Where(p => p.EmpresaId == r.EmpresaId && p.Tipo == TipoPendiente.IngresosNominalesNoCoinciden
                        && p.Estado != EstadoPendiente.Cerrado
                        && clavesTexto.Contains(p.Clave))
            .Select(p => new { p.Id, p.Clave, p.Estado }).ToListAsync(ct);
        var resueltas = todos.Where(f => f.Estado == EstadoPendiente.ResueltoPorUsuario).Select(f => f.Id).ToList();
        // For each user-resolved item, keeps the latest ResueltoPorUsuario activity by FechaUtc,
        // with the higher Id breaking ties.
        var ultima = (await _db.ActividadesPendiente.AsNoTracking()
                .Where(a => resueltas.Contains(a.PendienteClienteId) && a.Tipo == TipoActividadPendiente.ResueltoPorUsuario)
                .Select(a => new { a.PendienteClienteId, a.Id, a.FechaUtc, a.Texto, a.NombreUsuario })
                .ToListAsync(ct))
            .GroupBy(a => a.PendienteClienteId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.FechaUtc).ThenByDescending(a => a.Id).First());

        var lista = new List<ResolucionMes>(claves.Count);
        foreach (var m in claves)
        {
            // If several open items share a key, the first one returned is used.
            var f = todos.FirstOrDefault(x => x.Clave == m.Item3);
            if (f == null)
                lista.Add(new ResolucionMes(m.Item1, m.Item2, EstadoResolucionMes.SinEvaluar, null, null, null, null));
            else if (f.Estado == EstadoPendiente.ResueltoPorUsuario)
            {
                // An item resolved with no recorded activity still shows as Resuelto, with null
                // text, user and date.
                ultima.TryGetValue(f.Id, out var a);
                lista.Add(new ResolucionMes(m.Item1, m.Item2, EstadoResolucionMes.Resuelto, f.Id, a?.Texto, a?.NombreUsuario, a?.FechaUtc));
            }
            else
                lista.Add(new ResolucionMes(m.Item1, m.Item2, EstadoResolucionMes.Abierto, f.Id, null, null, null));
        }
        // Returns a copy made with `with`; the input result is left unchanged.
        return r with { Resoluciones = lista };
    }
}
