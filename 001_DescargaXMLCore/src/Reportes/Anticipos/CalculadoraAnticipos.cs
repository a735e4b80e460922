/*
 * Builds an advance-payment account statement from downloaded CFDI up to a cut date, once for
 * issued documents and once for received ones. Each pass keeps only the user's own side and
 * indexes documents by (company, normalized UUID). It finds live advances and their relation-04
 * substitution chains, then links non-advance invoices to advances through relation 07. Credit
 * notes are allocated in two passes that share the `asignado` balances: returns (relation 03)
 * first, then credit notes applied through invoices. State, documents and warnings are then
 * derived per advance, and the result is filtered and totalled per currency.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>
/// Calcula el estado de cuenta de los anticipos por cliente (o proveedor) a partir de
/// los CFDI descargados localmente hasta la fecha de corte.
///
/// Un anticipo (tipo I marcado como anticipo) lo aplican las facturas con la relación 07.
/// Los egresos que relacionan esas facturas (07) consumen su saldo. Los egresos que
/// relacionan al anticipo con la relación 03 se registran como devoluciones. Las
/// sustituciones (relación 04) forman la cadena del anticipo.
/// </summary>
public static class CalculadoraAnticipos
{
    /// <summary>
    /// Depth limit for the breadth-first walk in Cadena: documents reached at depth 20 are listed,
    /// but their own substitutions are not followed.
    /// </summary>
    private const int ProfundidadMaxima = 20;

    /// <summary>Tolerancia de centavos para decidir que un anticipo quedó cerrado.</summary>
    public const decimal Tolerancia = 1m;

    /// <summary>
    /// The issued section is built first and the received section second; both read the same input
    /// list.
    /// </summary>
    public static ResultadoAnticipos Calcular(IReadOnlyList<CfdiDescargado> cfdis,
        ParametrosAnticipos p)
        => new(Seccion(cfdis, p, true), Seccion(cfdis, p, false));

    private static SeccionAnticipos Seccion(
        IReadOnlyList<CfdiDescargado> todos, ParametrosAnticipos p, bool emitidas)
    {
        // Only the date part is compared, so a CFDI stamped at any time on the cut day is
        // included.
        var corte = p.Corte.Date;

        // El anticipo solo existe si es del lado del usuario.
        bool Propio(CfdiDescargado c) =>
            Igual(emitidas ? c.RfcEmisor : c.RfcReceptor, c.Empresa?.Rfc);

        // An empty EmpresaIds list means every company. Only income (I) and credit (E) documents
        // on the user's side survive, including cancelled ones.
        var d = todos
            .Where(c => (p.EmpresaIds.Count == 0 || p.EmpresaIds.Contains(c.EmpresaId))
                        && c.TipoComprobante is "I" or "E"
                        && Propio(c)
                        && c.Fecha.Date <= corte)
            .ToList();

        // ---------------------------------------------------------------- anticipos
        var porUuid = new Dictionary<(int Empresa, string Uuid), CfdiDescargado>();
        // With duplicate UUIDs in one company, the first occurrence in `d` wins. Cancelled
        // documents are indexed too, so later lookups can tell "cancelled" apart from "not
        // downloaded".
        foreach (var c in d)
            porUuid.TryAdd((c.EmpresaId, N(c.Uuid)), c);

        // Date-then-UUID ordering is repeated throughout the file so that allocation and output
        // order are deterministic.
        var anticipos = d
            .Where(c => c.TipoComprobante == "I" && c.EsAnticipo && !c.EsCancelado)
            .OrderBy(c => c.Fecha).ThenBy(c => N(c.Uuid))
            .ToList();

        // Keyed by database Id; ToDictionary throws if two advances share an Id.
        var cadenaDe = anticipos.ToDictionary(a => a.Id, a => Cadena(a, porUuid));

        var anticipoDeUuid = new Dictionary<(int, string), CfdiDescargado>();
        // Every UUID in an advance's chain points back to that advance. If two chains share a
        // UUID, TryAdd keeps the earlier advance in date order.
        foreach (var a in anticipos)
            foreach (var u in cadenaDe[a.Id])
                anticipoDeUuid.TryAdd((a.EmpresaId, u), a);

        // Anticipos cancelados sin un anticipo vigente que los sustituya: las facturas
        // que los referencian los reportan como cancelados, no como faltantes.
        var cadenaSoloUuid = new HashSet<(int, string)>();
        // A cancelled advance whose UUID already appears in a live chain has been replaced, so it
        // is resolved through that chain instead.
        foreach (var a in d.Where(c => c.TipoComprobante == "I" && c.EsAnticipo && c.EsCancelado))
        {
            var u = N(a.Uuid);
            if (anticipoDeUuid.ContainsKey((a.EmpresaId, u))) continue;
            cadenaSoloUuid.Add((a.EmpresaId, u));
        }

        // Collects every invoice that references an advance, including cancelled invoices, so they
        // can be shown as documents and warned about.
        var facturasDeAnticipo = anticipos.ToDictionary(a => a.Id, _ => new List<CfdiDescargado>());

        // ---------------------------------------------------------------- facturas
        var anticiposDeFactura = new Dictionary<int, List<CfdiDescargado>>();
        var faltantesDeFactura = new Dictionary<int, List<string>>();
        var canceladosDeFactura = new Dictionary<int, List<string>>();
        var sinAnticipo = new List<AplicacionSinAnticipo>();

        // Cancelled invoices are scanned as well, so they are still attached to their advances
        // below.
        foreach (var e in d
            .Where(c => c.TipoComprobante == "I" && !c.EsAnticipo)
            .OrderBy(c => c.Fecha).ThenBy(c => N(c.Uuid)))
        {
            var referencias = Rel07(e);
            if (referencias.Count == 0) continue;

            var vigentes = new List<CfdiDescargado>();
            var faltantes = new List<string>();
            var cancelados = new List<string>();

            foreach (var u in referencias)
            {
                // References are resolved through substitution chains, so an invoice that cites a
                // replaced UUID lands on the live advance. Duplicates collapse to one entry.
                if (anticipoDeUuid.TryGetValue((e.EmpresaId, u), out var a))
                {
                    if (!vigentes.Contains(a)) vigentes.Add(a);
                    continue;
                }
                if (cadenaSoloUuid.Contains((e.EmpresaId, u)))
                { cancelados.Add(u); continue; }
                // A UUID that is downloaded but not an advance is ignored; only UUIDs absent from
                // the index count as missing.
                if (!porUuid.ContainsKey((e.EmpresaId, u))) faltantes.Add(u);
            }

            foreach (var a in vigentes)
                facturasDeAnticipo[a.Id].Add(e);

            // Stored even for cancelled invoices, but readers only use these lists for invoices
            // that are not cancelled or that appear in anticiposDeFactura.
            faltantesDeFactura[e.Id] = faltantes;
            canceladosDeFactura[e.Id] = cancelados;

            // Una factura cancelada no entra al desglose.
            if (e.EsCancelado) continue;

            // Only non-cancelled invoices get an entry, and the entry may be an empty list; the
            // credit-note passes rely on both conditions.
            anticiposDeFactura[e.Id] = vigentes
                .OrderBy(a => a.Fecha).ThenBy(a => N(a.Uuid))
                .ToList();

            // Sin anticipos vigentes pero con referencias faltantes o canceladas: se reporta aparte.
            if (vigentes.Count == 0 && (faltantes.Count > 0 || cancelados.Count > 0))
                sinAnticipo.Add(new AplicacionSinAnticipo(
                    e.Id, e.Uuid, e.Fecha, SerieFolio(e), Contraparte(e, emitidas),
                    NombreContraparte(e, emitidas), Moneda(e), e.Total, faltantes,
                    cancelados, emitidas ? "Emitida" : "Recibida"));
        }

        // ---------------------------------------------------------------- devoluciones (relación 03)
        var asignado = anticipos.ToDictionary(a => a.Id, _ => 0m);
        // `asignado`, declared just above, holds the amount already applied to each advance in its
        // own currency. The returns pass fills it first, and the relation-07 pass then sees those
        // reductions.
        var devoluciones = anticipos.ToDictionary(a => a.Id,
            _ => new List<(CfdiDescargado Egreso, decimal Monto)>());

        // A credit note that reaches an advance through any live invoice is skipped here, even if
        // it also carries relation 03, so it is counted only once.
        foreach (var e in d
            .Where(c => c.TipoComprobante == "E")
            .OrderBy(c => c.Fecha).ThenBy(c => N(c.Uuid)))
        {
            // Los egresos que aplican el anticipo a través de su factura se tratan abajo.
            if (Rel07(e)
                .Select(u => porUuid.GetValueOrDefault((e.EmpresaId, u)))
                .Any(f => f != null && anticiposDeFactura.ContainsKey(f.Id)
                          && anticiposDeFactura[f.Id].Count > 0))
                continue;

            // Returns are also resolved through chains; duplicates are removed and the remaining
            // advances are ordered by date.
            var ref03 = Rel03(e)
                .Select(u => anticipoDeUuid.GetValueOrDefault((e.EmpresaId, u)))
                .Where(a => a != null)
                .Select(a => a!)
                .Distinct()
                .OrderBy(a => a.Fecha).ThenBy(a => N(a.Uuid))
                .ToList();

            if (ref03.Count == 0) continue;

            // A cancelled return is recorded with 0 so that it appears as a document without
            // moving the balance.
            if (e.EsCancelado)
            {
                foreach (var a in ref03)
                    devoluciones[a.Id].Add((e, 0m));
                continue;
            }

            var restante = e.Total;
            for (var i = 0; i < ref03.Count; i++)
            {
                var a = ref03[i];
                var f = Factor(e, a);
                // Without an exchange rate, this advance gets 0 and `restante` is unchanged, so
                // the following advances absorb the amount.
                if (f == null) { devoluciones[a.Id].Add((e, 0m)); continue; }

                // cuánto del anticipo queda por abonar, en la divisa del egreso;
                // el último anticipo absorbe lo que quede del egreso.
                var topeEgreso = f.Value == 0m
                    ? 0m
                    : Math.Max(0m, a.Total - asignado[a.Id]) / f.Value;

                // Example in one currency (factor 1): a return of 1000 against A1 (total 600,
                // nothing assigned) and A2 (total 800). A1 gets min(1000, 600) = 600 and 400
                // remains; A2 is last and takes all 400, even when that exceeds its balance.
                var abono = i == ref03.Count - 1 ? restante : Math.Min(restante, topeEgreso);
                // The amount is converted to the advance's currency and rounded to cents. Example:
                // a USD return at TC 20 against an MXN advance gives factor 20, so a 100 USD abono
                // becomes 2000.00.
                var montoAnticipo = Math.Round(abono * f.Value, 2, MidpointRounding.AwayFromZero);

                asignado[a.Id] += montoAnticipo;
                devoluciones[a.Id].Add((e, montoAnticipo));
                restante -= abono;
            }
        }

        // ---------------------------------------------------------------- egresos (relación 07 a la factura)
        var egresos = anticipos.ToDictionary(a => a.Id,
            _ => new List<(CfdiDescargado Egreso, decimal Monto)>());
        var avisosExtra = anticipos.ToDictionary(a => a.Id, _ => new List<string>());
        // Number of live invoices per advance, used to break ties between exact-match candidates
        // in favour of the advance with fewer invoices.
        var porFacturas = anticipos.ToDictionary(a => a.Id,
            a => facturasDeAnticipo[a.Id].Count(f => !f.EsCancelado));
        // Credit notes that match no single balance are held here and allocated only after every
        // exact match has been taken, regardless of date.
        var sinIdentificar = new List<(CfdiDescargado Pago, List<CfdiDescargado> Anticipos)>();

        foreach (var e in d
            .Where(c => c.TipoComprobante == "E")
            .OrderBy(c => c.Fecha).ThenBy(c => N(c.Uuid)))
        {
            // Advances are gathered from all referenced invoices that have an entry in
            // anticiposDeFactura; cancelled invoices and unknown UUIDs are dropped.
            var deFacturas = Rel07(e)
                .Select(u => porUuid.GetValueOrDefault((e.EmpresaId, u)))
                .Where(f => f != null && anticiposDeFactura.ContainsKey(f.Id))
                .SelectMany(f => anticiposDeFactura[f!.Id])
                .Distinct()
                .OrderBy(a => a.Fecha).ThenBy(a => N(a.Uuid))
                .ToList();

            if (deFacturas.Count == 0) continue;

            // A cancelled credit note is attached with 0 to every advance it reaches.
            if (e.EsCancelado)
            {
                foreach (var a in deFacturas)
                    egresos[a.Id].Add((e, 0m));
                continue;
            }

            // Un egreso que cubre justo el saldo de un anticipo se le asigna completo.
            var candidatos = new List<(CfdiDescargado Anticipo, decimal Monto)>();
            foreach (var a in deFacturas)
            {
                var f = Factor(e, a);
                if (f == null) continue;

                // Example: a credit note of 1000.50 against a remaining balance of 1000 differs by
                // 0.50, so it is a candidate for the whole 1000.50; across currencies the amount
                // is capped at the balance.
                var monto = Math.Round(e.Total * f.Value, 2, MidpointRounding.AwayFromZero);
                var saldoAnticipo = a.Total - asignado[a.Id];
                if (saldoAnticipo > 0m && Math.Abs(monto - saldoAnticipo) <= Tolerancia)
                    candidatos.Add((a, Moneda(e) != Moneda(a) ? Math.Min(monto, saldoAnticipo) : monto));
            }

            if (candidatos.Count > 0)
            {
                // Exactly one candidate receives the whole credit note: the one with the fewest
                // live invoices, then the earliest, then the lowest UUID.
                var (anticipo, montoAsignado) = candidatos
                    .OrderBy(x => porFacturas[x.Anticipo.Id])
                    .ThenBy(x => x.Anticipo.Fecha)
                    .ThenBy(x => N(x.Anticipo.Uuid))
                    .First();

                asignado[anticipo.Id] += montoAsignado;
                egresos[anticipo.Id].Add((e, montoAsignado));
            }
            else
            {
                sinIdentificar.Add((e, deFacturas));
            }
        }

        // Egresos que no cuadran con un solo anticipo: se reparten en orden.
        foreach (var (e, anticiposPago) in sinIdentificar)
        {
            // UUIDs that the referenced live invoices cite but that are not downloaded; when any
            // exist, the last advance does not absorb the remainder.
            var faltantes = Rel07(e)
                .Select(u => porUuid.GetValueOrDefault((e.EmpresaId, u)))
                .Where(f => f != null && faltantesDeFactura.ContainsKey(f.Id)
                            && anticiposDeFactura.ContainsKey(f.Id))
                .SelectMany(f => faltantesDeFactura[f!.Id])
                .Distinct()
                .ToList();

            var restante = e.Total;
            for (var i = 0; i < anticiposPago.Count; i++)
            {
                var a = anticiposPago[i];
                var f = Factor(e, a);
                if (f == null) { egresos[a.Id].Add((e, 0m)); continue; }

                var topeEgreso = f.Value == 0m
                    ? 0m
                    : Math.Max(0m, a.Total - asignado[a.Id]) / f.Value;

                // Si la factura aplica anticipos no descargados, el remanente no se
                // carga al último anticipo.
                var abono = i == anticiposPago.Count - 1 && faltantes.Count == 0
                    ? restante
                    : Math.Min(restante, topeEgreso);
                // Same conversion and rounding as for returns; a still-positive `restante`
                // afterwards is the part left uncovered.
                var montoAnticipo = Math.Round(abono * f.Value, 2, MidpointRounding.AwayFromZero);

                asignado[a.Id] += montoAnticipo;
                egresos[a.Id].Add((e, montoAnticipo));
                restante -= abono;
            }

            // Warns only when part of the credit note stayed unassigned. Each advance gets one
            // warning per missing UUID, with the UUID shortened to 8 characters and duplicate
            // texts skipped.
            if (faltantes.Count > 0 && restante > 0m)
            {
                foreach (var a in anticiposPago)
                    foreach (var u in faltantes)
                    {
                        var aviso = $"Parte de un egreso corresponde a un anticipo no descargado ({u[..Math.Min(u.Length, 8)]}); no se sumó.";
                        if (!avisosExtra[a.Id].Contains(aviso))
                            avisosExtra[a.Id].Add(aviso);
                    }
            }
        }

        // ---------------------------------------------------------------- estado de cuenta
        var estados = new List<AnticipoEstadoCuenta>();

        // `e` here is the advance being reported.
        foreach (var e in anticipos)
        {
            var factsDep = facturasDeAnticipo[e.Id];
            var egr = egresos[e.Id];
            var dev = devoluciones[e.Id];
            var vigentes = factsDep.Count(f => !f.EsCancelado);
            // Cancelled credit notes and returns carry 0, so they are listed without affecting the
            // total.
            var totalAplicado = egr.Sum(x => x.Monto) + dev.Sum(x => x.Monto);
            var saldo = Math.Round(e.Total - totalAplicado, 2, MidpointRounding.AwayFromZero);
            // True when there is at least one return that is not cancelled.
            var restantes = dev.Any(x => !x.Egreso.EsCancelado);

            // With no live invoice but a live return, the balance decides the state: total 500
            // with a return of 500 is Cerrado, and with a return of 300 it is
            // AplicadoParcialmente. A balance below -1 becomes ImportesNoCuadran.
            EstadoAnticipo estado;
            // Order matters: All on an empty list is true, so an advance with live invoices but no
            // credit note yet is FaltaEgreso, not AplicadoParcialmente. A balance within ±1 of zero
            // counts as Cerrado.
            if (vigentes == 0 && !restantes) estado = EstadoAnticipo.SinAplicar;
            else if (vigentes > 0 && egr.All(x => x.Egreso.EsCancelado)) estado = EstadoAnticipo.FaltaEgreso;
            else if (Math.Abs(saldo) <= Tolerancia) estado = EstadoAnticipo.Cerrado;
            else if (saldo > 0) estado = EstadoAnticipo.AplicadoParcialmente;
            else estado = EstadoAnticipo.ImportesNoCuadran;

            // Document order is the advance, then invoices, credit notes and returns, each by
            // date; cancelled credit notes and returns get a null assigned amount.
            var documentos = new List<DocumentoAnticipo>
            {
                Documento(e, PapelDocumento.Anticipo, null, null),
            };

            documentos.AddRange(factsDep
                .OrderBy(f => f.Fecha)
                .Select(f => Documento(f, PapelDocumento.Factura, "07", null)));

            documentos.AddRange(egr.OrderBy(x => x.Egreso.Fecha)
                .Select(x => Documento(x.Egreso, PapelDocumento.Egreso, "07",
                    x.Egreso.EsCancelado ? null : x.Monto)));
            documentos.AddRange(dev.OrderBy(x => x.Egreso.Fecha)
                .Select(x => Documento(x.Egreso, PapelDocumento.Devolucion, "03",
                    x.Egreso.EsCancelado ? null : x.Monto)));

            // Age in days is counted from the advance date to the cut date. Chain and relation
            // warnings come first, followed by warnings about undownloaded advances.
            estados.Add(new AnticipoEstadoCuenta(
                e.EmpresaId, e.Empresa?.Rfc ?? "", e.Id, e.Uuid, e.Fecha, e.Serie, e.Folio,
                Contraparte(e, emitidas), NombreContraparte(e, emitidas), Moneda(e), e.TipoCambio,
                e.Total, vigentes, totalAplicado, saldo, estado,
                (corte - e.Fecha.Date).Days, documentos,
                Avisos(e, cadenaDe[e.Id], factsDep, egr, dev, faltantesDeFactura, canceladosDeFactura)
                    .Concat(avisosExtra[e.Id]).ToList(),
                cadenaDe[e.Id]));
        }

        // ---------------------------------------------------------------- filtros y totales
        IEnumerable<AnticipoEstadoCuenta> filtrados = estados.Where(f => p.Contrapartes.Coincide(f.RfcContraparte));

        // A UUID search matches any UUID in the chain and skips the Desde, state and pending-only
        // filters; the counterparty filter still applies.
        if (!string.IsNullOrWhiteSpace(p.Uuid))
        {
            var buscado = N(p.Uuid);
            filtrados = filtrados.Where(f => f.UuidsCadena.Contains(buscado));
        }
        else
        {
            filtrados = filtrados.Where(f => f.Fecha.Date >= p.Desde.Date);
            if (p.Estados is { Count: > 0 })
                filtrados = filtrados.Where(f => p.Estados.Contains(f.Estado));
            if (p.SoloPendientes)
                filtrados = filtrados.Where(f => f.Estado != EstadoAnticipo.Cerrado);
        }

        var lista = filtrados.OrderBy(f => f.Fecha).ThenBy(f => N(f.Uuid)).ToList();

        // One total per currency, ordered by currency code ignoring case, summed only over the
        // advances that passed the filters.
        var totales = lista.GroupBy(f => f.Moneda)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TotalAnticipos(g.Key, g.Count(), g.Sum(x => x.Total),
                g.Sum(x => x.Egresos), g.Sum(x => x.Saldo)))
            .ToList();

        // Al buscar por UUID no se listan las facturas sin anticipo.
        var sinAnticipoVisible = string.IsNullOrWhiteSpace(p.Uuid)
            ? sinAnticipo.Where(s => p.Contrapartes.Coincide(s.RfcContraparte) && s.Fecha.Date >= p.Desde.Date).ToList()
            : new List<AplicacionSinAnticipo>();

        // Invoices without an advance ignore the state filters but respect counterparty and Desde.
        return new SeccionAnticipos(lista, totales, sinAnticipoVisible);
    }

    // ------------------------------------------------------------------ helpers

    private static IReadOnlyList<string> Cadena(CfdiDescargado anticipo,
        Dictionary<(int Empresa, string Uuid), CfdiDescargado> porUuid)
    {
        // Breadth-first walk over relation-04 links, starting with the advance's own UUID, which
        // Avisos skips. UUIDs that are not downloaded are listed but not expanded, and the
        // Contains check stops cycles.
        var cadena = new List<string> { N(anticipo.Uuid) };
        var cola = new Queue<(CfdiDescargado A, int Prof)>();
        cola.Enqueue((anticipo, 0));

        while (cola.Count > 0)
        {
            var (a, prof) = cola.Dequeue();
            // A node at the depth limit is dequeued without expanding its relations.
            if (prof >= ProfundidadMaxima) continue;

            foreach (var u in a.Relaciones
                .Where(r => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "04")
                .Select(r => N(r.UuidRelacionado)))
            {
                if (cadena.Contains(u)) continue;
                cadena.Add(u);

                if (porUuid.TryGetValue((anticipo.EmpresaId, u), out var otro))
                    cola.Enqueue((otro, prof + 1));
            }
        }

        return cadena;
    }

    /// <summary>
    /// Returns the normalized, distinct, non-blank UUIDs that this document itself cites with
    /// relation 07.
    /// </summary>
    private static List<string> Rel07(CfdiDescargado c)
        => c.Relaciones
            .Where(r => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "07"
                        && !string.IsNullOrWhiteSpace(r.UuidRelacionado))
            .Select(r => N(r.UuidRelacionado))
            .Distinct()
            .ToList();

    /// <summary>
    /// Same as Rel07 but for relation 03, which this file treats as a return of an advance.
    /// </summary>
    private static List<string> Rel03(CfdiDescargado c)
        => c.Relaciones
            .Where(r => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "03"
                        && !string.IsNullOrWhiteSpace(r.UuidRelacionado))
            .Select(r => N(r.UuidRelacionado))
            .Distinct()
            .ToList();

    /// <summary>
    /// Uses serie-folio when either part exists; otherwise falls back to the UUID as stored.
    /// </summary>
    private static string Etiqueta(CfdiDescargado c)
    {
        var etiqueta = SerieFolio(c);
        return etiqueta.Length > 0 ? etiqueta : c.Uuid;
    }

    /// <summary>
    /// Misma moneda = 1; si no, el cociente de los tipos de cambio de los dos CFDI
    /// (MXN cuenta como 1). Si alguno falta, no se puede convertir.
    /// </summary>
    private static decimal? Factor(CfdiDescargado egreso, CfdiDescargado anticipo)
    {
        // Example: a USD credit note at TC 20 against an EUR advance at TC 22 gives a factor of 20
        // / 22 ≈ 0.909 EUR per USD.
        if (Moneda(egreso) == Moneda(anticipo)) return 1m;
        var a = Tc(egreso);
        var b = Tc(anticipo);
        if (a == null || b == null) return null;
        return a.Value / b.Value;
    }

    /// <summary>
    /// MXN always rates 1; any other currency needs a positive TipoCambio, and zero, negative or
    /// missing gives null.
    /// </summary>
    private static decimal? Tc(CfdiDescargado c)
        => Moneda(c) == "MXN" ? 1m
           : c.TipoCambio is > 0 and var t ? t : null;

    /// <summary>
    /// Builds the per-advance warning texts from the chain, the linked invoices and the recorded
    /// credit notes and returns, including cancelled ones.
    /// </summary>
    private static IReadOnlyList<string> Avisos(CfdiDescargado a,
        IReadOnlyList<string> cadena,
        List<CfdiDescargado> facturas,
        List<(CfdiDescargado Egreso, decimal Monto)> egresos,
        List<(CfdiDescargado Devolucion, decimal Monto)> devoluciones,
        Dictionary<int, List<string>> faltantes,
        Dictionary<int, List<string>> cancelados)
    {
        var avisos = new List<string>();

        // The first element of the chain is the advance's own UUID.
        foreach (var u in cadena.Skip(1))
            avisos.Add($"Sustituye al anticipo {u} (relación 04).");

        foreach (var f in facturas.Where(f => f.EsCancelado))
            avisos.Add($"La factura {Etiqueta(f)} está cancelada.");

        foreach (var f in facturas.Where(f => !f.EsCancelado))
        {
            foreach (var u in faltantes.GetValueOrDefault(f.Id) ?? new())
                avisos.Add($"La factura {Etiqueta(f)} también aplica el anticipo {u}, que no está descargado.");
            foreach (var u in cancelados.GetValueOrDefault(f.Id) ?? new())
                avisos.Add($"La factura {Etiqueta(f)} también aplica el anticipo {u}, que está cancelado sin sustituto.");
        }

        foreach (var (eg, monto) in egresos)
        {
            if (eg.EsCancelado)
                avisos.Add($"El egreso {Etiqueta(eg)} está cancelado.");
            else
            {
                // A blank payment method is treated as "" after trimming, and the message shows
                // "vacía" when it is null.
                if ((eg.FormaPago ?? "").Trim() != "30")
                    avisos.Add($"El egreso {Etiqueta(eg)} tiene forma de pago {eg.FormaPago ?? "vacía"}; se esperaba 30 (aplicación de anticipos).");
                // The no-rate and converted warnings are mutually exclusive and only appear when
                // the currencies differ.
                if (Moneda(eg) != Moneda(a) && Factor(eg, a) == null)
                    avisos.Add($"Egreso {Etiqueta(eg)} en {Moneda(eg)} sin tipo de cambio: no se pudo convertir ni sumar.");
                else if (Moneda(eg) != Moneda(a))
                    avisos.Add($"El egreso {Etiqueta(eg)} está en {Moneda(eg)}; se convirtió a {Moneda(a)} con los tipos de cambio de los dos CFDI.");
            }
        }

        foreach (var (dv, monto) in devoluciones)
        {
            if (dv.EsCancelado)
                avisos.Add($"La devolución {Etiqueta(dv)} está cancelada.");
            else
            {
                if (Moneda(dv) != Moneda(a) && Factor(dv, a) == null)
                    avisos.Add($"Devolución {Etiqueta(dv)} en {Moneda(dv)} sin tipo de cambio: no se pudo convertir ni sumar.");
                else if (Moneda(dv) != Moneda(a))
                    avisos.Add($"La devolución {Etiqueta(dv)} está en {Moneda(dv)}; se convirtió a {Moneda(a)} con los tipos de cambio de los dos CFDI.");
            }
        }

        return avisos;
    }

    /// <summary>
    /// A null `asignado` means no amount applies to this row, as for the advance itself, invoices
    /// and cancelled credit notes.
    /// </summary>
    private static DocumentoAnticipo Documento(CfdiDescargado c, PapelDocumento papel,
        string? relacion, decimal? asignado)
        => new(papel, c.Id, c.Uuid, c.Fecha, SerieFolio(c), Moneda(c), c.TipoCambio, c.Total,
            c.FormaPago, c.MetodoPago, relacion, c.EsCancelado, asignado);

    /// <summary>
    /// The counterparty is the receiver for issued documents and the issuer for received ones,
    /// normalized like every key.
    /// </summary>
    private static string Contraparte(CfdiDescargado c, bool emitidas)
        => N(emitidas ? c.RfcReceptor : c.RfcEmisor);

    private static string NombreContraparte(CfdiDescargado c, bool emitidas)
        => (emitidas ? c.NombreReceptor : c.NombreEmisor) ?? "";

    /// <summary>
    /// A blank currency is read as MXN, so it matches MXN documents and converts with rate 1.
    /// </summary>
    private static string Moneda(CfdiDescargado c)
        => string.IsNullOrWhiteSpace(c.Moneda) ? "MXN" : N(c.Moneda);

    /// <summary>
    /// Example: Serie "A" and Folio "15" give "A-15"; blank parts are dropped, and both blank give
    /// "".
    /// </summary>
    private static string SerieFolio(CfdiDescargado c)
        => string.Join("-", new[] { c.Serie, c.Folio }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Normalization shared by every UUID, RFC and currency key: null becomes "", then trimmed and
    /// upper-cased invariantly.
    /// </summary>
    private static string N(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Trimmed, case-insensitive comparison in which null equals empty, so two missing RFCs compare
    /// equal.
    /// </summary>
    private static bool Igual(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
