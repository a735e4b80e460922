using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Iva;

// ════════════════════════════════════════════════════════════════════════════
//  ServicioPedimentosIva
//
//  El único escritor de las decisiones de un pedimento. Todo lo demás —mover,
//  regresar, excluir, destino— pasa por estos métodos, que comprueban que los
//  meses tocados sigan abiertos antes de guardar.
// ════════════════════════════════════════════════════════════════════════════
public sealed class ServicioPedimentosIva
{
    private readonly AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;
    private readonly TimeProvider _reloj;

    public ServicioPedimentosIva(AppDbContext db, ServicioDeterminacionIva determinacion, TimeProvider reloj)
    {
        _db = db;
        _determinacion = determinacion;
        _reloj = reloj;
    }

    // ── Aplicar ────────────────────────────────────────────────────────────
    //  La acción masiva: los conceptos se ELIGEN en la grilla de pedimentos y aquí
    //  solo se decide su destino.
    //
    //  Se eligen CONCEPTOS, no CFDIs: el pedimento suele traer varios por partidas de
    //  mercancía distintas. Mover un pedimento entero es, por eso, elegir sus
    //  conceptos y moverlo; quien de verdad quiere tocar solo una partida puede.
    //
    //  Un CFDI tiene UNA sola fila de decisión aunque se hayan elegido varios de
    //  sus conceptos: la decisión se guarda por CFDI.
    //
    //  Los mismos campos para todos: «todos exentos», «el 70% de todos».
    //
    //  Devuelve cuántos conceptos quedaron decididos.
    // ════════════════════════════════════════════════════════════════════════
    public async Task<int> AplicarAsync(
        int empresaId, int anio, int mes,
        IReadOnlyCollection<ConceptoElegido> conceptos, CambioPedimento cambio,
        int? usuarioId, CancellationToken ct)
    {
        // Checks the month being viewed first, before anything is validated or read. A closed
        // month throws MesCerradoException.
        await ExigirAbiertoAsync(empresaId, anio, mes, ct);

        // The percentage is required only for the Porcentaje destination. Null or anything outside
        // 0 to 100 is refused, while 0 and 100 themselves are allowed.
        if (cambio.Destino == DestinoIva.Porcentaje && cambio.Porcentaje is null or < 0m or > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(cambio), "El porcentaje debe estar entre 0 y 100.");
        }

        // Lo que esta empresa realmente tiene todavía. El servidor NO se fía del
        // cliente: que la grilla esté desactualizada o que alguien elija un concepto
        // de otra empresa o uno que acaba de cancelarse, no debe cambiar nada.
        var ids = conceptos.Select(c => c.CfdiId).Distinct().ToList();
        // Only concepts of this company's uncancelled pedimentos survive this query. Anything else
        // in the request is silently dropped.
        var reales = await _db.ConceptosPedimento.AsNoTracking()
            .Where(p => ids.Contains(p.CfdiDescargadoId) && p.Cfdi.EmpresaId == empresaId
                     && p.Cfdi.EsPedimento && !p.Cfdi.EsCancelado)
            .Select(p => new ConceptoElegido(p.CfdiDescargadoId, p.NumConcepto))
            .ToListAsync(ct);

        // Distinct and Contains rely on ConceptoElegido's equality, so a concept sent twice counts
        // once.
        var elegidos = conceptos.Distinct().Where(reales.Contains).ToList();
        // Nothing valid was chosen, so the call returns without saving or invalidating anything.
        if (elegidos.Count == 0)
        {
            return 0;
        }

        // Los meses que toca. TODOS se comprueban antes de tocar nada, para no
        // aplicar la mitad del criterio y dejar un pedido a caballo entre dos.
        var idsCfdi = elegidos.Select(e => e.CfdiId).Distinct().ToList();
        var cfdisTocados = await _db.Cfdis.AsNoTracking().Where(c => idsCfdi.Contains(c.Id)).ToListAsync(ct);
        var decisionesTocadas = await _db.DecisionesIvaPedimento.AsNoTracking()
            .Where(d => idsCfdi.Contains(d.CfdiId))
            .ToDictionaryAsync(d => d.CfdiId, ct);

        // The application month comes from the CFDI's date or its existing override. One closed
        // month aborts the whole call before any row is written.
        foreach (var (a, m) in cfdisTocados
            .Select(c => ServicioDeterminacionIva.MesAplicacion(c, decisionesTocadas.GetValueOrDefault(c.Id))).Distinct())
        {
            await ExigirAbiertoAsync(empresaId, a, m, ct);
        }

        var porCfdi = elegidos.GroupBy(e => e.CfdiId).ToList();
        var cfdiIds = porCfdi.Select(g => g.Key).ToList();
        // This second load is tracked because these rows are edited below. The untracked load
        // above served only the month checks.
        var existentes = await _db.DecisionesIvaPedimento
            .Where(d => cfdiIds.Contains(d.CfdiId))
            .ToDictionaryAsync(d => d.CfdiId, ct);
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        foreach (var grupo in porCfdi)
        {
            var cur = existentes.GetValueOrDefault(grupo.Key);
            if (cur is null)
            {
                cur = new DecisionIvaPedimento { CfdiId = grupo.Key };
                _db.DecisionesIvaPedimento.Add(cur);
            }

            if (cambio.Incluir is { } incluir)
            {
                // Partiendo de las que ya hay: así las que conserven su IVA lo siguen
                // conservando, y las recién excluidas no se pierden por el camino.
                var excluidos = cur.Excluidos().ToHashSet();
                foreach (var c in grupo)
                {
                    if (incluir) { excluidos.Remove(c.NumConcepto); }
                    else { excluidos.Add(c.NumConcepto); }
                }
                cur.FijarExcluidos(excluidos);
            }

            if (cambio.Destino is { } destino)
            {
                // Gravado is the default, so it is stored as null.
                cur.Destino = destino == DestinoIva.Gravado ? null : destino;
                // Pedir otro destino es elegir: el % anterior deja de aplicar.
                cur.Porcentaje = destino == DestinoIva.Porcentaje ? cambio.Porcentaje : null;
            }

            cur.ModificadoPorId = usuarioId;
            cur.ModificadoUtc = ahora;

            // Nada que diga: la fila deja de hacer falta.
            if (cur.EsPorOmision)
            {
                // A row added in this same loop and removed here is never inserted.
                _db.DecisionesIvaPedimento.Remove(cur);
            }
        }

        await _db.SaveChangesAsync(ct);
        // The cached import result is invalidated only after the save succeeds.
        _determinacion.InvalidarImportacion(empresaId);
        // The count is of concepts, not CFDIs.
        return elegidos.Count;
    }

    // ── Mover o regresar ───────────────────────────────────────────────────
    public async Task MoverAsync(int empresaId, int cfdiId, int anioDestino, int mesDestino,
        int? usuarioId, CancellationToken ct)
    {
        // This check runs before any lookup. Mes() indexes its array by mes - 1, so a month
        // outside 1 to 12 would otherwise throw there.
        if (anioDestino is < 2000 or > 2100 || mesDestino is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(mesDestino), "El mes de aplicación no es válido.");
        }

        var (cfdi, decision) = await CargarAsync(empresaId, cfdiId, ct);
        var (anioOrigen, mesOrigen) = ServicioDeterminacionIva.MesAplicacion(cfdi, decision);
        // A move needs both the current application month and the destination month open.
        await ExigirAbiertoAsync(empresaId, anioOrigen, mesOrigen, ct);
        await ExigirAbiertoAsync(empresaId, anioDestino, mesDestino, ct);

        // Regresar a su propio mes es BORRAR el override, no guardar uno nuevo que
        // diga lo mismo que la regla. Al coincidir con el mes de su fecha se limpia,
        // y si la fila ya no dice nada más, desaparece.
        var esPorOmision = anioDestino == cfdi.Fecha.Year && mesDestino == cfdi.Fecha.Month;
        // The decision from CargarAsync is tracked, so editing it is enough. A row is added only
        // when none exists.
        decision ??= _db.DecisionesIvaPedimento.Add(new DecisionIvaPedimento { CfdiId = cfdi.Id }).Entity;
        decision.AnioAplicacion = esPorOmision ? null : anioDestino;
        decision.MesAplicacion = esPorOmision ? null : mesDestino;
        decision.ModificadoPorId = usuarioId;
        decision.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;
        if (decision.EsPorOmision)
        {
            _db.DecisionesIvaPedimento.Remove(decision);
        }

        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    public async Task RegresarAsync(int empresaId, int cfdiId, int? usuarioId, CancellationToken ct)
    {
        var (cfdi, _) = await CargarAsync(empresaId, cfdiId, ct);
        // Moving to the month of its own date clears the override. Both months involved must
        // therefore still be open.
        await MoverAsync(empresaId, cfdiId, cfdi.Fecha.Year, cfdi.Fecha.Month, usuarioId, ct);
    }

    // ── De vistazo: lo que se aplicó en otro mes ───────────────────────────
    //  Una lectura: los pedimentos con fecha en este mes cuya decisión los aplica
    //  en otro, para poder verlos y regresarlos.
    // ════════════════════════════════════════════════════════════════════════
    public async Task<IReadOnlyList<PedimentoEnOtroMes>> AplicadosEnOtroMesAsync(
        int empresaId, int anio, int mes, CancellationToken ct)
    {
        // The range is half-open: month 12 yields fin as January 1 of the next year, and that
        // instant is excluded.
        var inicio = new DateTime(anio, mes, 1);
        var fin = inicio.AddMonths(1);

        // Only rows with a month override are read, for CFDIs dated in this month. States Conocido
        // and ErrorDescarga are left out.
        var decisiones = await _db.DecisionesIvaPedimento.AsNoTracking()
            .Where(d => d.MesAplicacion != null
                     && d.Cfdi.EmpresaId == empresaId
                     && d.Cfdi.EsPedimento && !d.Cfdi.EsCancelado
                     && d.Cfdi.Estado != EstadoCfdi.Conocido && d.Cfdi.Estado != EstadoCfdi.ErrorDescarga
                     // Por su FECHA.
                     && d.Cfdi.Fecha >= inicio && d.Cfdi.Fecha < fin)
            .Include(d => d.Cfdi).ThenInclude(c => c.ConceptosPedimento)
            .ToListAsync(ct);

        // MoverAsync always sets AnioAplicacion and MesAplicacion together, which is why the ! is
        // used. Overrides naming this same month are dropped here, and a null Importe counts as 0.
        return decisiones
            .Where(d => d.AnioAplicacion!.Value != anio || d.MesAplicacion!.Value != mes)
            .OrderBy(d => d.Cfdi.Fecha)
            .Select(d => new PedimentoEnOtroMes(
                d.CfdiId,
                d.Cfdi.Uuid,
                d.Cfdi.Fecha,
                d.AnioAplicacion!.Value,
                d.MesAplicacion!.Value,
                d.Cfdi.ConceptosPedimento.Sum(p => p.Importe ?? 0m)))
            .ToList();
    }

    private async Task<(CfdiDescargado Cfdi, DecisionIvaPedimento? Decision)> CargarAsync(
        int empresaId, int cfdiId, CancellationToken ct)
    {
        // This throws InvalidOperationException when the CFDI is not this company's pedimento or
        // is cancelled.
        var cfdi = await _db.Cfdis.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == cfdiId && c.EmpresaId == empresaId && c.EsPedimento && !c.EsCancelado, ct)
            ?? throw new InvalidOperationException("El CFDI no es un pedimento de esta empresa.");

        var decision = await _db.DecisionesIvaPedimento.FirstOrDefaultAsync(x => x.CfdiId == cfdiId, ct);
        return (cfdi, decision);
    }

    private async Task ExigirAbiertoAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        // Any current close returned for the month refuses the change.
        if (await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct, false) is not null)
        {
            throw new MesCerradoException(
                ServicioPedimentosIvaTextos.Mes(anio, mes) + " está cerrado; pide a un administrador que lo reabra.");
        }
    }
}

// El nombre del mes en los mensajes del servicio, siempre en español.
internal static class ServicioPedimentosIvaTextos
{
    /// <summary>
    /// mes must be 1 to 12; 0 or 13 throws IndexOutOfRangeException.
    /// </summary>
    public static string Mes(int anio, int mes) =>
        $"El mes de {Meses[mes - 1]} {anio}";

    private static readonly string[] Meses =
    {
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"
    };
}
