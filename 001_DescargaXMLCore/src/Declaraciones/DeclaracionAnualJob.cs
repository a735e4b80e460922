using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>El recorrido del relleno de la Declaración anual. Hermano de <c>DeclaracionesMensualesJob</c> y
/// <c>DiotMensualJob</c>.</summary>
public sealed class DeclaracionAnualJob
{
    private readonly ServicioDeclaraciones _declaraciones;
    private readonly ServicioDeclaracionAnualPortal _portal;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly AppDbContext _db;

    public DeclaracionAnualJob(ServicioDeclaraciones declaraciones, ServicioDeclaracionAnualPortal portal,
        ServicioIntentosPortalSat intentos, AppDbContext db)
    {
        _declaraciones = declaraciones;
        _portal = portal;
        _intentos = intentos;
        _db = db;
    }

    /// <summary>
    /// Consulta en el portal la declaración anual del ejercicio anterior: primero las personas morales (RFC de
    /// 12), luego las físicas (13); la celda decide si ya venció y si hace falta. Un intento por empresa, una
    /// tras otra, con el corte por errores de entrada seguidos.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var ejercicio = HoraMexico.DesdeUtc(_intentos.Ahora).Year - 1;
        const int mes = 0;
        var corte = new CorteErroresEntrada();
        foreach (var largoRfc in new[] { 12, 13 })
        foreach (var empresaId in await EmpresasActivasAsync(largoRfc, ct))
        {
            var intentoId = await _intentos.EnCandadoAsync(async () =>
            {
                var estado = await EstadoSiDebeIntentarseAsync(empresaId, ejercicio, mes, ct);
                return estado is null || SinIntento.Contains(estado.Value)
                    ? (int?)null
                    : await _intentos.CrearIntentoAsync(empresaId, _portal.Tipo, OrigenLote.Automatico,
                        EstadoIntentoPortalSat.Pendiente, ct, ejercicio, mes, mes);
            }, ct);
            if (intentoId is null) continue;

            if (await _intentos.CorrerAutomaticoAsync(_portal, intentoId.Value, corte, ct))
                return;
        }
    }

    /// <summary>
    /// The same five states are listed in the monthly and DIOT jobs. Keep the three lists in step.
    /// </summary>
    private static readonly EstadoCelda[] SinIntento =
        { EstadoCelda.EnOrden, EstadoCelda.NoAplica, EstadoCelda.SinConstancia, EstadoCelda.AunNoVence, EstadoCelda.Excluida };

    /// <summary>
    /// Null means no attempt: the company lacks active e.firma, has a live annual attempt, or has
    /// no detail. The caller cannot tell these apart.
    /// </summary>
    private async Task<EstadoCelda?> EstadoSiDebeIntentarseAsync(int empresaId, int ejercicio, int mes, CancellationToken ct)
    {
        if (!await ConEfirma().AnyAsync(e => e.Id == empresaId, ct)) return null;
        // Only the company is filtered, so a live annual attempt for any period blocks every
        // ejercicio and mes.
        if (await _intentos.Vivos(TipoDocumentoPortalSat.DeclaracionAnual).AnyAsync(i => i.EmpresaId == empresaId, ct)) return null;
        return (await _declaraciones.DetalleAsync(empresaId, FamiliaDeclaracion.Anual, ejercicio, mes, ct))?.Resultado.Estado;
    }

    /// <summary>
    /// Trimmed before measuring, so surrounding spaces don't change the RFC length. Ordered by Id
    /// so every run visits companies in the same order.
    /// </summary>
    private async Task<List<int>> EmpresasActivasAsync(int largoRfc, CancellationToken ct) =>
        await ConEfirma().Where(e => e.Rfc.Trim().Length == largoRfc).OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    // Se mantiene el criterio de la e.firma para no gastar intento en RFCs sin firma.
    private IQueryable<Empresa> ConEfirma() => _db.Empresas.Where(e =>
        e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null);
}
