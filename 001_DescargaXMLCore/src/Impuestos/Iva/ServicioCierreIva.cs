using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Iva;

/// Cierra y reabre un mes. Gobierna el ir y venir entre vigente y cerrado:
/// cerrar (nunca un mes que no ha terminado), reabrir (sólo administrador,
/// con motivo; deja constancia) y recalcular (relee del XML; si el mes está
/// cerrado, sólo un administrador, y lo vuelve a cerrar).
public sealed partial class ServicioCierreIva
{
    private readonly Datos.AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;
    private readonly Servicios.IAlmacenArchivos _almacen;
    private readonly TimeProvider _reloj;

    public ServicioCierreIva(Datos.AppDbContext db, ServicioDeterminacionIva determinacion,
        Servicios.IAlmacenArchivos almacen, TimeProvider reloj)
    {
        _db = db;
        _determinacion = determinacion;
        _almacen = almacen;
        _reloj = reloj;
    }

    /// Cierra el mes congelando la determinación vigente: snapshot completo,
    /// factor, saldo, parcialidades que salen, resultado. Nunca un mes que no
    /// ha terminado.
    public async Task<Dominio.DeterminacionIva> CerrarAsync(int empresaId, int anio, int mes,
        int? usuarioId, CancellationToken ct)
    {
        // Closing is allowed only from the first day of the next month, measured as a UTC date.
        // For example, March 2025 can be closed from 2025-04-01 UTC but not on 2025-03-31. A month
        // outside 1–12 makes the DateTime constructor throw.
        if (new DateTime(anio, mes, 1).AddMonths(1) > _reloj.GetUtcNow().UtcDateTime.Date)
            throw new InvalidOperationException("Solo puedes cerrar meses que ya terminaron.");
        // This early check gives a clear message. Two closes racing past it are still stopped by
        // the unique index caught below.
        if (await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct) is not null)
            throw new InvalidOperationException("El mes ya está cerrado.");

        var calculo = await _determinacion.CalcularAsync(empresaId, anio, mes, ct);
        // Versiones anteriores cerradas y reabiertas: el UNIQUE filtrado
        // sólo bloquea dos vigentes; la versión sigue creciendo.
        var maxima = await _db.DeterminacionesIva
            .Where(d => d.EmpresaId == empresaId && d.Anio == anio && d.Mes == mes)
            .MaxAsync(d => (int?)d.Version, ct) ?? 0;
        var configuracion = await _determinacion.ConfiguracionAsync(empresaId, anio, ct);
        var r = calculo.Resultado;
        var fila = new Dominio.DeterminacionIva
        {
            EmpresaId = empresaId,
            Anio = anio,
            Mes = mes,
            Version = maxima + 1,
            Metodo = r.Metodo,
            Factor = r.Factor,
            OrigenFactor = configuracion.OrigenFactor,
            Resultado = r.Resultado,
            SaldoRemanente = r.SaldoRemanente,
            DiferidoQueSale = r.DiferidoQueSale,
            ResultadoComprimido = CompresionResultadoIva.Comprimir(ServicioDeterminacionIva.Serializar(calculo)),
            CerradoPorId = usuarioId,
            CerradoUtc = _reloj.GetUtcNow().UtcDateTime
        };
        _db.DeterminacionesIva.Add(fila);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (Datos.ErroresBase.EsIndiceUnico(ex))
        {
            // Detach the rejected row so a later SaveChanges on this same context does not try to
            // insert it again.
            _db.Entry(fila).State = EntityState.Detached;
            throw new InvalidOperationException("El mes ya está cerrado.");
        }
        catch (DbUpdateException ex)
        {
            // El fallo se bitacora y se re-lanza para que cada pantalla lo
            // diga; nunca se traga.
            _db.ChangeTracker.Clear();
            // The change tracker was just cleared, so the log row is the only pending change. The
            // message is cut to 4000 characters.
            var detalle = $"Cierre de IVA {anio}-{mes:D2}: no se pudo guardar el cierre. {Datos.ErroresBase.Detalle(ex)}";
            var bitacora = new Dominio.LogEvento
            {
                TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
                EmpresaId = empresaId,
                Tipo = Dominio.TipoEvento.Reproceso,
                Exito = false,
                Mensaje = Datos.ErroresBase.Recortar(detalle, 4000)
            };
            _db.Logs.Add(bitacora);
            // A failure to write the log is swallowed so the original save error is what
            // propagates. Cancellation is the one exception and still escapes.
            try { await _db.SaveChangesAsync(ct); } catch (Exception logEx) when (logEx is not OperationCanceledException)
            {
                // Detach so the unsaved log row does not ride along with the caller's next
                // SaveChanges.
                _db.Entry(bitacora).State = EntityState.Detached;
            }
            // A bare throw rethrows the original DbUpdateException with its stack.
            throw;
        }
        // The cached import is invalidated only after the close has been saved.
        _determinacion.InvalidarImportacion(empresaId);
        return fila;
    }

    /// Reabre un mes cerrado. Sólo un administrador; el motivo queda escrito.
    /// El XML y las decisiones del usuario no se tocan: el mes retoma la
    /// vigencia.
    public async Task ReabrirAsync(int empresaId, int anio, int mes, string motivo,
        int? usuarioId, bool esAdministrador, CancellationToken ct)
    {
        if (!esAdministrador)
            throw new UnauthorizedAccessException("Solo un administrador puede reabrir un mes cerrado.");
        if (string.IsNullOrWhiteSpace(motivo))
            throw new ArgumentException("El motivo es obligatorio.", nameof(motivo));
        // The reason is stored trimmed, so surrounding spaces never reach the record.
        await ReabrirVigenteAsync(empresaId, anio, mes, motivo.Trim(), usuarioId, ct);
    }

    /// Relee del XML los CFDI del mes y, si el mes estaba cerrado, lo reabre
    /// con el motivo "Recálculo" y lo vuelve a cerrar dentro de una sola
    /// transacción.
    public async Task RecalcularAsync(int empresaId, int anio, int mes,
        int? usuarioId, bool esAdministrador, CancellationToken ct)
    {
        // The existing close is read before rereading the XML, so the admin check applies to the
        // state the caller saw.
        var cierre = await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct);
        if (cierre is not null && !esAdministrador)
            throw new UnauthorizedAccessException("Solo un administrador puede recalcular un mes cerrado.");

        // The XML is reread even for an open month. For a closed month, only an administrator gets
        // this far.
        await ReleerXmlAsync(empresaId, anio, mes, ct);

        // An open month is computed live, so rereading is enough.
        if (cierre is null) return;

        // Reopening first retires the current version, so CerrarAsync's "already closed" check
        // passes. If the close throws, the transaction is disposed without a commit, and the
        // reopen rolls back with it.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await ReabrirVigenteAsync(empresaId, anio, mes, "Recálculo", usuarioId, ct);
        await CerrarAsync(empresaId, anio, mes, usuarioId, ct);
        await tx.CommitAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// Marca o desmarca que al cierre del mes se pide devolución de saldo a
    /// favor. Si no hay nada que cambiar, no se guarda.
    public async Task MarcarDevolucionAsync(int empresaId, int anio, int mes, bool pedida,
        int? usuarioId, CancellationToken ct)
    {
        var fila = await _db.DevolucionesIva
            .FirstOrDefaultAsync(d => d.EmpresaId == empresaId && d.Anio == anio && d.Mes == mes, ct);
        // This is idempotent: a row is added only when missing and removed only when present. Any
        // other case returns without saving.
        if (pedida && fila is null)
            _db.DevolucionesIva.Add(new Dominio.DevolucionIva
            {
                EmpresaId = empresaId,
                Anio = anio,
                Mes = mes,
                ModificadoPorId = usuarioId,
                ModificadoUtc = _reloj.GetUtcNow().UtcDateTime
            });
        else if (!pedida && fila is not null) _db.DevolucionesIva.Remove(fila);
        else return;
        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// ¿Hay CFDI del mes que llegaron o cuya cancelación se detectó después
    /// del cierre vigente y que mueven el IVA?
    public async Task<bool> HayCambiosTrasCierreAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var cierre = await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct);
        if (cierre is null) return false;

        // This is the whole calendar month. For example, March 2025 gives 2025-03-01 to 2025-03-31
        // at midnight.
        var desde = new DateTime(anio, mes, 1);
        var hasta = desde.AddMonths(1).AddDays(-1);
        var cerrado = cierre.CerradoUtc;
        var candidatos = _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Estado != Dominio.EstadoCfdi.Conocido
                        && c.Estado != Dominio.EstadoCfdi.ErrorDescarga)
            .PorPeriodoFlujo(desde, hasta)
            .Where(c => (!c.EsCancelado && c.CreadoUtc > cerrado)
                        || (c.EsCancelado
                            && c.FechaDeteccionCancelacionUtc > cerrado));
        // Un pedimento vigente llegado después del cierre siempre cuenta.
        if (await candidatos.AnyAsync(c => c.EsPedimento && !c.EsCancelado, ct))
            return true;
        // A cancelled pedimento never counts on its own. Other documents count only if they affect
        // VAT: P, or I/E not paid in instalments (PPD).
        if (!await candidatos.AnyAsync(
                c => !c.EsPedimento && (c.TipoComprobante == "P"
                                        || ((c.TipoComprobante == "I" || c.TipoComprobante == "E")
                                            && (c.MetodoPago == null || c.MetodoPago != "PPD"))), ct))
            return false;
        // The close is read again, this time with the compressed result. A close saved without it
        // cannot be compared, so a change is reported.
        var materializada = await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct, conResultado: true);
        if (materializada?.ResultadoComprimido is null) return true;
        // Con el resultado congelado a la mano, sólo cuenta lo que de verdad
        // llegó tarde respecto de lo que entró al cierre.
        return (await LlegadasTardeAsync(empresaId, anio, mes, ct)).Count > 0;
    }

    /// Los CFDI que aplican al IVA del mes cerrado y llegaron después del
    /// cierre, más las cancelaciones detectadas después del cierre de
    /// comprobantes que entraron en él. Vacío si no hay cierre con resultado.
    public async Task<IReadOnlyList<LlegadaTarde>> LlegadasTardeAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var cierre = await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct, conResultado: true);
        if (cierre?.ResultadoComprimido is null) return [];
        // These are the document ids that went into the frozen calculation. They are used to
        // decide whether a late cancellation matters.
        var enElCierre = ServicioDeterminacionIva.Deserializar(cierre).Resultado.Renglones
            .Select(r => r.Renglon.CfdiId).ToHashSet();

        var desde = new DateTime(anio, mes, 1);
        var hasta = desde.AddMonths(1).AddDays(-1);
        var cerrado = cierre.CerradoUtc;
        // AsSplitQuery evita la explosión cartesiana al incluir los impuestos.
        var candidatos = await _db.Cfdis.AsNoTracking().AsSplitQuery()
            .Include(c => c.Impuestos)
            .Where(c => c.EmpresaId == empresaId && !c.EsPedimento
                        && c.Estado != Dominio.EstadoCfdi.Conocido && c.Estado != Dominio.EstadoCfdi.ErrorDescarga)
            // Sólo lo que aplica al IVA.
            .Where(c => c.TipoComprobante == "P" || ((c.TipoComprobante == "I" || c.TipoComprobante == "E")
                                                     && (c.MetodoPago == null || c.MetodoPago != "PPD")))
            .PorPeriodoFlujo(desde, hasta)
            .Where(c => (!c.EsCancelado && c.CreadoUtc > cerrado)
                        || (c.EsCancelado
                            && c.FechaDeteccionCancelacionUtc > cerrado))
            .ToListAsync(ct);

        // This filter runs in memory because the id set is local. Late non-cancelled arrivals are
        // always kept.
        return candidatos
            // Una cancelación tardía sólo importa si el comprobante entró al
            // cierre.
            .Where(c => !c.EsCancelado || enElCierre.Contains(c.Id))
            .OrderBy(c => c.FechaFlujo()).ThenBy(c => c.Id)
            .Select(c => new LlegadaTarde(
                c.Id, c.Uuid, c.TipoComprobante, c.FechaFlujo(),
                IvaTrasladadoMxn(c),
                c.EsCancelado))
            .ToList();
    }

    /// <summary>
    /// Payments (P) use their stored transferred amount, with null read as 0. Other types add only
    /// transferred taxes coded "002".
    /// </summary>
    private static decimal IvaTrasladadoMxn(Dominio.CfdiDescargado c)
        => c.TipoComprobante == "P"
            ? c.PagoTrasladadosMxn ?? 0
            : c.Impuestos.Where(i => i.Tipo == Cfdi.TipoImpuesto.Traslado && i.Impuesto == "002")
                .Sum(i => i.ImporteMxn);

    /// Los meses cerrados del rango que cambiaron por lo que llegó después:
    /// CFDI nuevos creados después del cierre, cancelaciones detectadas
    /// después del cierre y, si se da, una importación en vivo distinta de la
    /// congelada.
    public async Task<IReadOnlySet<(int Anio, int Mes)>> MesesConCambiosTrasCierreAsync(
        int empresaId, DateTime desde, DateTime hasta,
        IReadOnlyDictionary<(int Anio, int Mes), Dominio.DeterminacionIva> cierres, CancellationToken ct,
        IReadOnlyDictionary<(int Anio, int Mes), decimal>? importacionEnVivo = null)
    {
        var cambios = new HashSet<(int Anio, int Mes)>();
        // With no closes there is nothing to compare, and no query is run.
        if (cierres.Count == 0) return cambios;
        // La importación en vivo distinta de la congelada también deja
        // obsoleto el cierre.
        if (importacionEnVivo is not null)
            await AgregarImportacionDistintaAsync(empresaId, cierres, importacionEnVivo, cambios, ct);

        // The range is widened to whole months. For example, 2025-02-15..2025-04-10 becomes
        // 2025-02-01..2025-04-30.
        var inicio = new DateTime(desde.Year, desde.Month, 1);
        var fin = new DateTime(hasta.Year, hasta.Month, 1).AddMonths(1).AddDays(-1);
        // The earliest close is only a coarse database filter. Each document is then checked
        // against its own month's CerradoUtc.
        var primerCierre = cierres.Values.Min(c => c.CerradoUtc);
        var candidatos = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Estado != Dominio.EstadoCfdi.Conocido
                        && c.Estado != Dominio.EstadoCfdi.ErrorDescarga)
            .PorPeriodoFlujo(inicio, fin)
            .Where(c => (!c.EsCancelado && c.CreadoUtc > primerCierre)
                        || (c.EsCancelado && c.FechaDeteccionCancelacionUtc > primerCierre))
            .Select(c => new { c.Fecha, c.FechaPago, c.TipoComprobante, c.CreadoUtc, c.EsCancelado,
                c.FechaDeteccionCancelacionUtc, c.EsPedimento,
                Aplica = c.TipoComprobante == "P"
                         || ((c.TipoComprobante == "I" || c.TipoComprobante == "E")
                             && (c.MetodoPago == null || c.MetodoPago != "PPD")) })
            .ToListAsync(ct);

        // Documents whose flow month has no close in the dictionary are dropped.
        var tocados = candidatos
            .Select(c => (Mes: MesFlujo(c.TipoComprobante, c.Fecha, c.FechaPago), c))
            .Where(x => cierres.ContainsKey(x.Mes)
                        && (x.c.EsCancelado
                            ? x.c.FechaDeteccionCancelacionUtc > cierres[x.Mes].CerradoUtc
                            : x.c.CreadoUtc > cierres[x.Mes].CerradoUtc))
            .ToList();
        // Un pedimento vigente marca el mes de inmediato; lo demás que aplica
        // se confirma contra el cierre antes de avisar.
        foreach (var mes in tocados.Where(x => x.c.EsPedimento && !x.c.EsCancelado)
                       .Select(x => x.Mes).Distinct())
            cambios.Add(mes);
        // Months already marked by a pedimento are skipped. Each remaining month is confirmed
        // separately, and every confirmation runs several queries.
        var confirmar = tocados.Where(x => !x.c.EsPedimento && x.c.Aplica)
            .Select(x => x.Mes).Distinct().Where(m => !cambios.Contains(m));
        foreach (var (anio, mes) in confirmar)
            if (await HayCambiosTrasCierreAsync(empresaId, anio, mes, ct))
                cambios.Add((anio, mes));
        return cambios;
    }

    /// Agrega los cierres cuya importación congelada difiere en más de un
    /// peso de la importación en vivo. Los cierres sin el bloque comprimido
    /// no se leen.
    private async Task AgregarImportacionDistintaAsync(
        int empresaId, IReadOnlyDictionary<(int Anio, int Mes), Dominio.DeterminacionIva> cierres,
        IReadOnlyDictionary<(int Anio, int Mes), decimal> enVivo, HashSet<(int Anio, int Mes)> cambios, CancellationToken ct)
    {
        // All requested closes are loaded in one query. Rows without a compressed result are left
        // out.
        var ids = cierres.Values.Select(c => c.Id).ToList();
        var filas = await _db.DeterminacionesIva.AsNoTracking()
            .Where(d => ids.Contains(d.Id) && d.ResultadoComprimido != null)
            .ToListAsync(ct);
        foreach (var fila in filas)
        {
            var mes = (fila.Anio, fila.Mes);
            var congelada = DesgloseAcreditableIva.De(ServicioDeterminacionIva.Deserializar(fila).Resultado).Importacion;
            // A month missing from the live values counts as 0. Only a gap above one peso flags
            // it: 1,000.50 against 999.00 is flagged, 0.80 apart is not.
            if (Math.Abs(enVivo.GetValueOrDefault(mes) - congelada) > 1m) cambios.Add(mes);
        }
    }

    /// Criterio de "¿cuándo toca el IVA?" para el aviso por mes cerrado: la
    /// fecha de pago en pagos y nóminas que la traen, si no la fecha del
    /// comprobante.
    private static (int Anio, int Mes) MesFlujo(string tipo, DateTime fecha, DateTime? fechaPago)
    {
        // The is-pattern binds before &&. So the payment date is used only for P or N when it is
        // present.
        var f = tipo is "P" or "N" && fechaPago is not null ? fechaPago.Value : fecha;
        return (f.Year, f.Month);
    }

    private async Task ReabrirVigenteAsync(int empresaId, int anio, int mes, string motivo,
        int? usuarioId, CancellationToken ct)
    {
        // The highest version is the current one. If it is already reopened, the month counts as
        // not closed.
        var vigente = await _db.DeterminacionesIva
            .Where(d => d.EmpresaId == empresaId && d.Anio == anio && d.Mes == mes)
            .OrderByDescending(d => d.Version)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("El mes no está cerrado.");
        if (vigente.Reabierto)
            throw new InvalidOperationException("El mes no está cerrado.");
        vigente.Reabierto = true;
        vigente.MotivoReapertura = motivo;
        vigente.ReabiertoPorId = usuarioId;
        vigente.ReabiertoUtc = _reloj.GetUtcNow().UtcDateTime;
        // The reopen is saved at once. Inside RecalcularAsync it stays uncommitted until the
        // transaction commits.
        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// Relee del almacén el XML de cada CFDI del mes y vuelve a aplicar sus datos fiscales. Un XML
    /// que no se puede leer como CFDI se salta y queda en la bitácora.
    private async Task ReleerXmlAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var desde = new DateTime(anio, mes, 1);
        var hasta = desde.AddMonths(1).AddDays(-1);
        var cfdis = await _db.Cfdis.AsSplitQuery()
            .Include(c => c.Impuestos)
            .Include(c => c.Relaciones).ThenInclude(r => r.ImpuestosDR)
            .Include(c => c.ConceptosPedimento)
            .Include(c => c.Conceptos)
            .Where(c => c.EmpresaId == empresaId && c.RutaArchivo != null
                        && c.Estado != Dominio.EstadoCfdi.Conocido && c.Estado != Dominio.EstadoCfdi.ErrorDescarga)
            .PorPeriodoFlujo(desde, hasta)
            .ToListAsync(ct);

        var fallas = new List<string>();
        foreach (var c in cfdis)
        {
            var xml = await _almacen.LeerAsync(c.RutaArchivo!, ct);
            try
            {
                using var ms = new MemoryStream(xml);
                c.AplicarDatosFiscales(Cfdi.CfdiParser.Parse(ms));
            }
            catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
            {
                fallas.Add($"{c.Uuid}: {ex.Message}");
            }
        }
        if (fallas.Count > 0)
            _db.Logs.Add(new Dominio.LogEvento
            {
                TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
                EmpresaId = empresaId,
                Tipo = Dominio.TipoEvento.Reproceso,
                Exito = false,
                Mensaje = Recortar($"Recálculo de IVA {anio}-{mes:D2}: no se pudo releer el XML de {fallas.Count} CFDI. {string.Join(" ", fallas)}")
            });
        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    private static string Recortar(string texto)
        => texto.Length <= 4000 ? texto : texto[..4000];
}
