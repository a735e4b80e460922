using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

// Cálculo puro (sin base de datos) más una carga delgada de dos consultas
public static class ResumenHistorial
{
    /// <summary>
    /// Both queries run before the optional id filter, which is applied in memory to rows and taxes
    /// alike.
    /// </summary>
    public static async Task<ResumenCfdis> CalcularAsync(
        AppDbContext db, IQueryable<CfdiDescargado> consulta, Func<int, bool>? incluir, CancellationToken ct)
    {
        // A row whose issuer and receiver both match the company's RFC counts only as issued, so a
        // row is never both issued and received.
        var filas = await consulta
            .Select(c => new FilaResumen(
                c.Id,
                c.TipoComprobante,
                c.RfcEmisor == c.Empresa.Rfc,
                // Comparación sin IgnoreCase
                c.RfcEmisor != c.Empresa.Rfc && c.RfcReceptor == c.Empresa.Rfc,
                c.Total, c.Moneda, c.TipoCambio, c.Estado, c.EsCancelado,
                c.Empresa.GuidEmpresaDalriren == "",
                // Para el acumulado por tipo de comprobante
                c.Subtotal, c.PagoSubtotalMxn))
            .ToListAsync(ct);

        // IVA por tasa: solo I/E no cancelados, traslados de IVA a nivel comprobante
        var idsConIva = consulta
            .Where(c => !c.EsCancelado && (c.TipoComprobante == "I" || c.TipoComprobante == "E"))
            .Select(c => c.Id);
        // Cancellation and type are checked again in Calcular, because the id filter below can
        // drop rows after this query ran.
        var impuestos = await db.CfdiImpuestos.AsNoTracking()
            .Where(i => i.Impuesto == "002"
                        && i.Tipo == TipoImpuesto.Traslado
                        && i.Origen == OrigenImpuesto.Comprobante
                        && idsConIva.Contains(i.CfdiDescargadoId))
            .Select(i => new ImpuestoResumen(i.CfdiDescargadoId, i.TipoFactor,
                i.TasaOCuota, i.ImporteMxn, i.BaseMxn))
            .ToListAsync(ct);

        if (incluir is not null)
        {
            // Filtering both lists with the same predicate keeps taxes of excluded invoices out of
            // the VAT totals.
            filas = filas.Where(f => incluir(f.Id)).ToList();
            impuestos = impuestos.Where(i => incluir(i.CfdiId)).ToList();
        }

        return Calcular(filas, impuestos);
    }

    public static ResumenCfdis Calcular(
        IReadOnlyList<FilaResumen> filas, IReadOnlyList<ImpuestoResumen> impuestos)
    {
        // ── Acumuladores ──
        decimal totalEmitidasMxn = 0m, totalRecibidasMxn = 0m;
        decimal montoCanceladoMxn = 0m;
        decimal subtotalEmitMxn = 0m, subtotalRecMxn = 0m;
        int sinTipoCambio = 0, cargados = 0, pendientes = 0, erroresDescarga = 0, erroresCarga = 0;
        int canceladosCount = 0, subtotalSinTc = 0;
        // Acumulado por tipo: (emitidas, recibidas) en MXN
        var subtotalPorTipo = new Dictionary<string, (decimal Emit, decimal Rec)>();

        foreach (var f in filas)
        {
            // Cancelled rows count only toward Cancelados and the cancelled amount, never toward
            // states, totals or subtotals.
            if (f.EsCancelado)
            {
                canceladosCount++;
                if (f.Tipo is "I" or "E" or "N")
                {
                    var montoMxnC = ConversionMoneda.AMxn(f.Total, f.Moneda, f.TipoCambio);
                    // Unlike live rows, a credit note (E) adds here without a sign, and an
                    // unconvertible amount is dropped without counting in SinTipoCambio.
                    if (montoMxnC is { } mc) montoCanceladoMxn += mc;
                }
                continue;
            }
            // A state not listed here is counted in none of the four counters.
            switch (f.Estado)
            {
                case EstadoCfdi.CargadoDalriren: cargados++; break;
                case EstadoCfdi.Conocido: pendientes++; break;
                case EstadoCfdi.Descargado:
                    // A downloaded row where SinAdd is true is not pending, so it also leaves the
                    // loaded-percentage base.
                    if (!f.SinAdd) pendientes++;
                    break;
                case EstadoCfdi.ErrorDescarga: erroresDescarga++; break;
                case EstadoCfdi.ErrorCargaDalriren: erroresCarga++; break;
            }

            // Subtotals are taken before the total, so a row with no exchange rate for its total
            // still reaches the per-type subtotals.
            AcumularSubtotal(f, subtotalPorTipo, ref subtotalEmitMxn, ref subtotalRecMxn, ref subtotalSinTc);

            if (f.Tipo == "I" || f.Tipo == "E")
            {
                if (f.Emitida || f.Recibida)
                {
                    var mxn = ConversionMoneda.AMxn(f.Total, f.Moneda, f.TipoCambio);
                    if (mxn is { } v)
                    {
                        // Credit notes subtract: an income of 100 and an E of 30 give 70.
                        var signo = f.Tipo == "E" ? -1m : 1m;
                        if (f.Emitida) totalEmitidasMxn += signo * v; else totalRecibidasMxn += signo * v;
                    }
                    else
                    {
                        sinTipoCambio++;
                        continue;
                    }
                }
            }
        }

        // Rows that could not be converted still count here, because each tax carries its own MXN
        // amount.
        var visibles = filas.Where(f => !f.EsCancelado && (f.Tipo == "I" || f.Tipo == "E"))
            .ToDictionary(f => f.Id);
        var acumulado = new Dictionary<string, decimal[]>(); // [emit, rec, baseEmit, baseRec]
        foreach (var i in impuestos)
        {
            if (!visibles.TryGetValue(i.CfdiId, out var f)) continue;
            if (!f.Emitida && !f.Recibida) continue;
            var clave = ClaveTasa(i);
            if (!acumulado.TryGetValue(clave, out var v)) acumulado[clave] = v = new decimal[4];
            var signo = f.Tipo == "E" ? -1m : 1m; // los egresos restan
            // Slot 0 is issued and slot 1 received; each base sits two slots after its amount.
            var grupo = f.Emitida ? 0 : 1;
            v[grupo] += signo * i.ImporteMxn;
            v[2 + grupo] += signo * (i.BaseMxn ?? 0m); // sin base cuenta como 0
        }
        // The 16% row always appears, with zeros when nothing matched; other rates appear only
        // when present.
        var iva = OrdenTasas
            .Where(t => t.Clave == "16" || acumulado.ContainsKey(t.Clave))
            .Select(t => acumulado.TryGetValue(t.Clave, out var v)
                ? new IvaPorTasa(t.Clave, t.Nombre, v[0], v[1], v[2], v[3])
                : new IvaPorTasa(t.Clave, t.Nombre, 0m, 0m, 0m, 0m))
            .ToList();

        // Subtotales por tipo: orden fijo I,E,N,P; solo los tipos que aparecieron
        var subtotalesPorTipo = new List<SubtotalPorTipo>();
        foreach (var (tipo, nombre) in OrdenSubtotales)
        {
            if (subtotalPorTipo.TryGetValue(tipo, out var par))
                subtotalesPorTipo.Add(new SubtotalPorTipo(tipo, nombre, par.Emit, par.Rec));
        }

        return new ResumenCfdis(
            Total: filas.Count,
            Emitidos: filas.Count(f => f.Emitida),
            Recibidos: filas.Count(f => f.Recibida),
            TotalEmitidasMxn: totalEmitidasMxn,
            TotalRecibidasMxn: totalRecibidasMxn,
            SinTipoCambio: sinTipoCambio,
            Cargados: cargados,
            Pendientes: pendientes,
            ErrorDescarga: erroresDescarga,
            ErrorCarga: erroresCarga,
            Cancelados: canceladosCount,
            MontoCanceladoMxn: montoCanceladoMxn,
            Iva: iva,
            SubtotalEmitidasMxn: subtotalEmitMxn,
            SubtotalRecibidasMxn: subtotalRecMxn,
            SubtotalSinTipoCambio: subtotalSinTc,
            SubtotalesPorTipo: subtotalesPorTipo);
    }

    // Orden fijo de los renglones de IVA por tasa y de los subtotales por tipo
    private static readonly (string Clave, string Nombre)[] OrdenTasas =
    {
        ("16", "16%"), ("8", "8%"), ("0", "0%"), ("exento", "Exento"), ("otras", "Otras tasas")
    };
    private static readonly (string Tipo, string Nombre)[] OrdenSubtotales =
    {
        ("I", "Ingresos (I)"), ("E", "Egresos (E)"), ("N", "Nómina (N)"), ("P", "Pagos (P)")
    };

    // Acumula el subtotal en MXN por tipo (emitidas y recibidas por separado). Los pagos usan
    // su subtotal ya en MXN; si el subtotal de otro tipo no se puede convertir, cuenta en el
    // contador sin-TC. Solo I/E suman al subtotal general, con los egresos restando.
    private static void AcumularSubtotal(
        FilaResumen f,
        Dictionary<string, (decimal Emit, decimal Rec)> porTipo,
        ref decimal emitidas,
        ref decimal recibidas,
        ref int sinTc)
    {
        // Other types and rows not involving the company never create a key.
        if ((f.Tipo != "I" && f.Tipo != "E" && f.Tipo != "N" && f.Tipo != "P") || (!f.Emitida && !f.Recibida))
            return;

        var par = porTipo.TryGetValue(f.Tipo, out var existente) ? existente : (0m, 0m);
        // Stored before conversion, so the type is listed even when its subtotal cannot be
        // converted below.
        porTipo[f.Tipo] = par; // el tipo aparece aunque su subtotal no sea convertible

        decimal montoMxn;
        if (f.Tipo == "P")
        {
            // A payment without its stored MXN subtotal adds 0 and is not counted as missing an
            // exchange rate.
            montoMxn = f.PagoSubtotalMxn ?? 0m;
        }
        else
        {
            var mxn = ConversionMoneda.AMxn(f.Subtotal, f.Moneda, f.TipoCambio);
            if (mxn is null) { sinTc++; return; }
            montoMxn = mxn.Value;
        }
        porTipo[f.Tipo] = f.Emitida ? (par.Item1 + montoMxn, par.Item2) : (par.Item1, par.Item2 + montoMxn);

        // N and P stay only in the per-type totals, unsigned.
        if (f.Tipo != "I" && f.Tipo != "E") return;
        var signo = f.Tipo == "E" ? -1m : 1m;
        if (f.Emitida) emitidas += signo * montoMxn; else recibidas += signo * montoMxn;
    }

    // Cada traslado cuenta en un solo renglón: 16%, 8%, 0%, Exento u "Otras".
    // Los valores de c_TasaOCuota son decimales (p.ej. 0.16).
    private static string ClaveTasa(ImpuestoResumen i)
    {
        // Exento is checked first, so an exempt transfer never lands in the 0% row whatever its
        // rate.
        if (string.Equals(i.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase)) return "exento";
        // Decimal equality ignores scale, so 0.160000 matches 0.16m.
        return i.Tasa switch
        {
            0m => "0",
            0.08m => "8",
            0.16m => "16",
            _ => "otras" // cualquier otra tasa o sin tasa: un renglón único
        };
    }
}
