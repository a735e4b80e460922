using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Cada mes pide a SAT las retenciones vigentes del mes anterior completo, emitidas
/// y recibidas, para cada empresa activa. Antes reenvía los lotes de la empresa que
/// quedaron pendientes sin enviarse.
///
/// Mientras una empresa no tenga completado un lote de vigentes que arranque en
/// <see cref="InicioHistorial"/> o antes, se pide desde ese inicio en lugar del mes
/// anterior, salvo que ya haya uno de esos en curso (Solicitado, Listo o Pendiente).
/// Al final reintenta las cargas de los lotes de las empresas.
/// </summary>
public sealed partial class RetencionesMensualJob
{
    private readonly AppDbContext _db;
    private readonly SolicitanteRetenciones _solicitante;
    private readonly CargadorRetencionesAdd _cargador;
    private readonly TimeProvider _reloj;

    public RetencionesMensualJob(
        AppDbContext db, SolicitanteRetenciones solicitante, CargadorRetencionesAdd cargador, TimeProvider reloj)
    {
        _db = db;
        _solicitante = solicitante;
        _cargador = cargador;
        _reloj = reloj;
    }

    public static readonly DateTime InicioHistorial = new(2025, 1, 1);

    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var hoyMx = HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime);
        // For example, a run in March (Mexico time) asks from February 1 to the last day of
        // February at 23:59:59. A run in January asks for the previous December.
        var primerDiaMesAnterior = new DateTime(hoyMx.Year, hoyMx.Month, 1).AddMonths(-1);
        var fin = primerDiaMesAnterior.AddMonths(1).AddSeconds(-1);

        var empresas = await _db.Empresas
            .Where(e => e.Activa)
            .OrderBy(e => e.Id)
            .Select(e => e.Id)
            .ToListAsync(ct);

        foreach (var empresaId in empresas)
        {
            // Resends lotes left Pendiente without a SAT request id, oldest first, before making
            // new requests.
            await ReenviarPendientesAsync(empresaId, ct);

            foreach (var tipo in new[] { TipoSolicitud.Emitidas, TipoSolicitud.Recibidas })
            {
                try
                {
                    // Until a completed vigente lote starting at InicioHistorial or earlier
                    // exists, each run asks from InicioHistorial up to the end of the previous
                    // month. That range already includes the monthly one.
                    var ciclo = await _db.LotesRetenciones.AnyAsync(
                        l => l.EmpresaId == empresaId && l.Tipo == tipo
                             && l.Estado == EstadoLote.Completado
                             && l.FiltroEstadoComprobante == EstadoComprobante.Vigente
                             && l.FechaInicio <= InicioHistorial, ct);

                    var inicio = ciclo ? primerDiaMesAnterior : InicioHistorial;

                    // Avoids a second history request while one is still Solicitado, Listo or
                    // Pendiente.
                    if (inicio == InicioHistorial && await HistorialEnCursoAsync(empresaId, tipo, ct))
                        continue;

                    await _solicitante.SolicitarAsync(
                        empresaId, inicio, fin, tipo, EstadoComprobante.Vigente,
                        OrigenLote.Automatico, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _db.ChangeTracker.Clear();
                    RegistroRetenciones.LogEmpresa(_db, empresaId, null, TipoEvento.DescargaSat, false,
                        $"RetencionesMensualJob: no se pudo pedir {tipo} de la empresa {empresaId}: {ex.Message}");
                    await _db.SaveChangesAsync(ct);
                }
            }
        }

        // Failures above are caught per type and per lote, so this step always runs for every
        // company.
        await ReintentarCargasAsync(empresas, ct);
    }

    private async Task ReenviarPendientesAsync(int empresaId, CancellationToken ct)
    {
        var pendientes = await _db.LotesRetenciones.Where(l =>
                l.EmpresaId == empresaId
             && l.Estado == EstadoLote.Pendiente
             && (l.IdSolicitudSat == null || l.IdSolicitudSat == ""))
            .OrderBy(l => l.CreadoUtc)
            .ThenBy(l => l.Id)
            .Select(l => l.Id)
            .ToListAsync(ct);

        foreach (var loteId in pendientes)
        {
            try { await _solicitante.ReenviarAsync(loteId, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _db.ChangeTracker.Clear();
                RegistroRetenciones.LogEmpresa(_db, empresaId, loteId, TipoEvento.DescargaSat, false,
                    $"RetencionesMensualJob: no se pudo reenviar el lote {loteId}: {ex.Message}");
                await _db.SaveChangesAsync(ct);
            }
        }
    }

    /// <summary>
    /// Vuelve a cargar al ADD las retenciones de las empresas que quedaron descargadas sin cargar o con error
    /// de carga; las canceladas y las de empresas sin ADD no se tocan. Un fallo se anota y se sigue.
    /// </summary>
    private async Task ReintentarCargasAsync(IReadOnlyCollection<int> empresas, CancellationToken ct)
    {
        var pendientes = await _db.Retenciones
            .Where(r => empresas.Contains(r.EmpresaId)
                        && (r.EstadoCarga == EstadoCfdi.Descargado || r.EstadoCarga == EstadoCfdi.ErrorCargaDalriren)
                        && !r.EsCancelada
                        && r.Empresa.GuidEmpresaDalriren != "")
            .OrderBy(r => r.Id)
            .Select(r => new { r.Id, r.EmpresaId, r.LoteRetencionesId })
            .ToListAsync(ct);

        foreach (var r in pendientes)
        {
            try { await _cargador.CargarAsync(r.Id, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _db.ChangeTracker.Clear();
                RegistroRetenciones.LogEmpresa(_db, r.EmpresaId, r.LoteRetencionesId, TipoEvento.CargaDalriren, false,
                    $"RetencionesMensualJob: no se pudo cargar la retención {r.Id}: {ex.Message}");
                await _db.SaveChangesAsync(ct);
            }
        }
    }

    private Task<bool> HistorialEnCursoAsync(int empresaId, TipoSolicitud tipo, CancellationToken ct) =>
        _db.LotesRetenciones.AnyAsync(l =>
            l.EmpresaId == empresaId
         && l.Tipo == tipo
         && l.FiltroEstadoComprobante == EstadoComprobante.Vigente
         && l.FechaInicio <= InicioHistorial
         && (l.Estado == EstadoLote.Solicitado
             || l.Estado == EstadoLote.Listo
             || l.Estado == EstadoLote.Pendiente), ct);
}
