/*
 * Runs one pass over lotes that are waiting on the SAT. It loads a list of Solicitado lotes that
 * carry a request id and Pendiente lotes that carry a folio. Solicitado lotes older than the
 * cutoff are retired; the rest are verified, downloaded and then either chained for metadata or
 * have their CFDIs queued as background jobs. Lotes that hit the SAT size cap are split into
 * smaller windows or re-requested as metadata. Each Pendiente lote is handed to
 * EncadenadorMetadata. Last, every active company and type with no lote in the list gets a request
 * for the folios of its Conocido CFDIs.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Verifica los lotes <see cref="EstadoLote.Solicitado"/>. Cuando alguno queda
/// <see cref="EstadoLote.Listo"/>, descarga sus paquetes y, por cada CFDI ya descargado,
/// encola la carga a SaaS. Los lotes que rebasan el tope del SAT se parten en ventanas menores.
/// </summary>
public sealed class VerificarLotesEnProcesoJob
{
    private readonly AppDbContext _db;
    private readonly VerificadorDescarga _verificador;
    private readonly DescargadorPaquete _descargador;
    private readonly IBackgroundJobClient _jobs;
    private readonly SolicitanteDescarga _solicitante;
    private readonly EncadenadorMetadata _encadenador;
    private readonly OpcionesVerificarLotes _opciones;
    /// <summary>
    /// Used only to compute the cutoff in EjecutarAsync; log timestamps in this class use
    /// DateTime.UtcNow directly.
    /// </summary>
    private readonly TimeProvider _reloj;

    public VerificarLotesEnProcesoJob(
        AppDbContext db,
        VerificadorDescarga verificador,
        DescargadorPaquete descargador,
        IBackgroundJobClient jobs,
        SolicitanteDescarga solicitante,
        EncadenadorMetadata encadenador,
        IOptions<OpcionesVerificarLotes> opciones,
        TimeProvider reloj)
    {
        _db = db;
        _verificador = verificador;
        _descargador = descargador;
        _jobs = jobs;
        _solicitante = solicitante;
        _encadenador = encadenador;
        _opciones = opciones.Value;
        _reloj = reloj;
    }

    // Evita que dos pasadas corran a la vez sobre los mismos lotes.
    [DisableConcurrentExecution(280)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // Example: with DiasSinRespuesta at 10, a Solicitado lote created 11 days ago is older
        // than the cutoff and is retired instead of verified.
        var corte = _reloj.GetUtcNow().UtcDateTime.AddDays(-_opciones.DiasSinRespuesta);
        // The list holds lightweight projections, not entities, so each lote is loaded again by
        // whichever method handles it. The list is materialized before any loop changes lote
        // states.
        var pendientes = await _db.Lotes
            .Where(l => l.Estado == EstadoLote.Solicitado || l.Estado == EstadoLote.Pendiente)
            // Pendiente no trae folio que consultar: pedirle a VerificarAsync que lo verifique lanzaría excepción y lo dejaría en Error.
            .Where(l => (l.Estado == EstadoLote.Solicitado ? l.IdSolicitudSat : l.UuidFolio) != null)
            .Select(l => new { l.Id, l.EmpresaId, l.Tipo, l.Estado, l.CreadoUtc })
            .ToListAsync(ct);

        foreach (var p in pendientes.Where(l => l.Estado == EstadoLote.Solicitado))
        {
            if (p.CreadoUtc < corte)
            {
                // The lote is not sent to the SAT again in this pass.
                await MarcarSinRespuestaAsync(p.Id, ct);
                continue;
            }

            await ProcesarLoteAsync(p.Id, ct);
        }

        foreach (var p in pendientes.Where(l => l.Estado == EstadoLote.Pendiente))
        {
            await _encadenador.SolicitarSiguienteParaEmpresaAsync(p.EmpresaId, p.Tipo, ct);
        }

        // Holds every company and type pair seen in the list, in either state, so the orphan
        // recovery below leaves those pairs alone.
        var combosAtendidos = new HashSet<(int EmpresaId, TipoSolicitud Tipo)>(
            pendientes.Select(l => (l.EmpresaId, l.Tipo)));

        await RecuperarConocidosHuerfanosAsync(combosAtendidos, ct);
    }

    private async Task MarcarSinRespuestaAsync(int loteId, CancellationToken ct)
    {
        // Returns quietly if the lote was deleted between the query and this load.
        var lote = await _db.Lotes.FirstOrDefaultAsync(l => l.Id == loteId, ct);
        if (lote is null)
            return;

        var mensaje = $"El SAT no respondió en {_opciones.DiasSinRespuesta} días; se dejó de consultar.";
        lote.Estado = EstadoLote.SinRespuestaSat;
        lote.UltimoError = mensaje;
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = lote.EmpresaId,
            LoteDescargaId = lote.Id,
            Tipo = TipoEvento.DescargaSat,
            Exito = false,
            Mensaje = mensaje,
        });
        await _db.SaveChangesAsync(ct);
    }

    private async Task RecuperarConocidosHuerfanosAsync(
        HashSet<(int EmpresaId, TipoSolicitud Tipo)> combosAtendidos,
        CancellationToken ct)
    {
        var activas = await _db.Empresas.Where(e => e.Activa).ToListAsync(ct);
        foreach (var empresa in activas)
        {
            // Both request types are checked for each active company, minus the pairs already
            // handled above.
            foreach (var tipo in new[] { TipoSolicitud.Emitidas, TipoSolicitud.Recibidas })
            {
                if (combosAtendidos.Contains((empresa.Id, tipo)))
                    continue;

                // A failure for one company and type is logged and saved so the loop can go on
                // with the next pair; cancellation is not caught and stops the pass.
                try
                {
                    await RecuperarConocidosHuerfanosDeAsync(empresa, tipo, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _db.Logs.Add(new LogEvento
                    {
                        TimestampUtc = DateTime.UtcNow,
                        EmpresaId = empresa.Id,
                        Tipo = TipoEvento.DescargaSat,
                        Exito = false,
                        Mensaje = Recortar($"RecuperarConocidosHuerfanosAsync: error no controlado para {empresa.Rfc}/{tipo}: {ex.Message}"),
                    });
                    await _db.SaveChangesAsync(ct);
                }
            }
        }
    }

    private async Task RecuperarConocidosHuerfanosDeAsync(Empresa empresa, TipoSolicitud tipo, CancellationToken ct)
    {
        // Only Conocido CFDIs count. Emitidas match on the company RFC as issuer; Recibidas match
        // on it as receiver.
        var conocidos = _db.Cfdis.Where(c => c.EmpresaId == empresa.Id && c.Estado == EstadoCfdi.Conocido);
        conocidos = tipo == TipoSolicitud.Emitidas
            ? conocidos.Where(c => c.RfcEmisor == empresa.Rfc)
            : conocidos.Where(c => c.RfcReceptor == empresa.Rfc);

        var fechas = await conocidos.Select(c => c.Fecha).ToListAsync(ct);
        if (fechas.Count == 0)
            return;

        // The window runs from the earliest to the latest date of those CFDIs. This method builds
        // the LoteDescarga in memory and passes it on without adding it to the context.
        var ventana = new LoteDescarga
        {
            EmpresaId = empresa.Id,
            Tipo = tipo,
            Origen = OrigenLote.Automatico,
            FechaInicio = fechas.Min(),
            FechaFin = fechas.Max(),
        };

        await _encadenador.SolicitarFoliosDeVentanaAsync(ventana, ct);
    }

    private async Task ProcesarLoteAsync(int loteId, CancellationToken ct)
    {
        // VerificarAsync saves the new state before returning, so the Error, Listo or other state
        // seen here is already stored.
        var lote = await _verificador.VerificarAsync(loteId, ct);

        // Un lote que rebasó el tope del SAT se reconoce por el marcador en UltimoError.
        if (lote.Estado == EstadoLote.Error && (lote.UltimoError?.StartsWith("TOPE_TAMANO:") ?? false))
        {
            await ParticionarYReencolarAsync(lote, ct);
            return;
        }

        // Pendiente, Completado, SinRespuestaSat and EnProceso outcomes end here and are looked at
        // again in a later pass if they still qualify.
        if (lote.Estado != EstadoLote.Listo)
            return;

        await _descargador.DescargarAsync(loteId, ct);

        // A metadata lote yields metadata instead of CFDI files, so it goes to the chainer and no
        // upload jobs are queued.
        if (lote.Modalidad == ModalidadSolicitud.Metadata)
        {
            await _encadenador.EncadenarAsync(lote, ct);
            return;
        }

        // Only CFDIs of companies whose GuidEmpresaDalriren is not the empty string are queued.
        var cfdiIds = await _db.Cfdis
            .Where(c => c.LoteDescargaId == loteId && c.Estado == EstadoCfdi.Descargado && c.Empresa.GuidEmpresaDalriren != "")
            .Select(c => c.Id)
            .ToListAsync(ct);

        // Each CFDI gets its own background job. CancellationToken.None is passed because the call
        // runs later, outside this pass and its token.
        foreach (var cfdiId in cfdiIds)
            _jobs.Enqueue<CargadorDalriren>(cargador => cargador.CargarAsync(cfdiId, CancellationToken.None));
    }

    private async Task ParticionarYReencolarAsync(LoteDescarga loteExcedido, CancellationToken ct)
    {
        // A single-day window can't be split by date, so folios of the known CFDIs for that day
        // are requested instead. With none known, it falls back to metadata or an error. With more
        // known than requested, the leftover count is logged.
        if (loteExcedido.FechaInicio.Date == loteExcedido.FechaFin.Date)
        {
            var detalle = await _encadenador.SolicitarFoliosDeVentanaAsync(loteExcedido, ct);
            if (detalle.ConocidosEnVentana == 0)
            {
                await PedirMetadataOMarcarErrorAsync(loteExcedido, ct);
            }
            else if (detalle.ConocidosEnVentana > detalle.FoliosSolicitados)
            {
                _db.Logs.Add(new LogEvento
                {
                    TimestampUtc = DateTime.UtcNow,
                    EmpresaId = loteExcedido.EmpresaId,
                    LoteDescargaId = loteExcedido.Id,
                    Tipo = TipoEvento.DescargaSat,
                    Exito = false,
                    Mensaje = Recortar(
                        $"Se pidieron {detalle.FoliosSolicitados} de {detalle.ConocidosEnVentana} CFDI " +
                        "conocidos del día; el resto queda pendiente para una corrida posterior."),
                });
                await _db.SaveChangesAsync(ct);
            }

            return;
        }

        // Exclusive upper bound one day after FechaFin, so CFDIs dated anywhere on the last day
        // are included. Example: FechaFin on day 15 gives a limit of day 16 at 00:00, which keeps
        // a CFDI from day 15 at 18:00.
        var limiteVentana = loteExcedido.FechaFin.Date.AddDays(1);

        var fechasConocidas = await _db.Cfdis
            .Where(c => c.EmpresaId == loteExcedido.EmpresaId
                && c.Estado == EstadoCfdi.Conocido
                && c.Fecha >= loteExcedido.FechaInicio.Date
                && c.Fecha < limiteVentana)
            .Select(c => c.Fecha)
            .ToListAsync(ct);

        // The known dates let the partitioner pick cut points. A single window back means no
        // useful split was found.
        var ventanas = ParticionadorVentana.Particionar(loteExcedido.FechaInicio, loteExcedido.FechaFin, fechasConocidas);

        if (ventanas.Count == 1)
        {
            await PedirMetadataOMarcarErrorAsync(loteExcedido, ct);
            return;
        }

        // Each smaller window becomes a new request with the original lote's origin and modality.
        // The exceeded lote itself stays in Error.
        foreach (var ventana in ventanas)
            await _solicitante.SolicitarAsync(loteExcedido.EmpresaId, ventana.Desde, ventana.Hasta, loteExcedido.Tipo, ct, loteExcedido.Origen, modalidad: loteExcedido.Modalidad);
    }

    /// <summary>
    /// A download lote that can't be split is asked for again over the same range as metadata. A
    /// metadata lote has no further fallback, so it is marked Error and logged for manual review.
    /// </summary>
    private async Task PedirMetadataOMarcarErrorAsync(LoteDescarga loteExcedido, CancellationToken ct)
    {
        if (loteExcedido.Modalidad == ModalidadSolicitud.Metadata)
        {
            loteExcedido.Estado = EstadoLote.Error;
            loteExcedido.UltimoError = Recortar("La ventana no se puede particionar en Modalidad Metadata; requiere revisión manual.");
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = loteExcedido.EmpresaId,
                LoteDescargaId = loteExcedido.Id,
                Tipo = TipoEvento.DescargaSat,
                Exito = false,
                Mensaje = "La ventana no se puede particionar en Modalidad Metadata; requiere revisión manual.",
            });
            await _db.SaveChangesAsync(ct);
            return;
        }

        await _solicitante.SolicitarAsync(
            loteExcedido.EmpresaId,
            loteExcedido.FechaInicio,
            loteExcedido.FechaFin,
            loteExcedido.Tipo,
            ct,
            loteExcedido.Origen,
            modalidad: ModalidadSolicitud.Metadata);
    }

    /// <summary>
    /// Caps stored text at 4000 characters, the same limit VerificadorDescarga applies.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length <= 4000 ? texto : texto[..4000];
}
