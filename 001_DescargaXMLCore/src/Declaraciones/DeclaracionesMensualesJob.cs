using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>El recorrido del relleno de las declaraciones mensuales. El cruce de las filas con el PDF y la
/// atribución de la celda siguen siendo de <see cref="ServicioDeclaraciones"/>.</summary>
public sealed class DeclaracionesMensualesJob
{
    private readonly ServicioDeclaraciones _declaraciones;
    private readonly ServicioDeclaracionesPortal _portal;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly AppDbContext _db;

    public DeclaracionesMensualesJob(ServicioDeclaraciones declaraciones, ServicioDeclaracionesPortal portal,
        ServicioIntentosPortalSat intentos, AppDbContext db)
    {
        _declaraciones = declaraciones;
        _portal = portal;
        _intentos = intentos;
        _db = db;
    }

    /// <summary>
    /// Consulta en el portal el último mes ya vencido de cada empresa con e.firma cuya celda sigue sin revisar,
    /// falló o tiene algo pendiente; un intento automático por empresa, corrido aquí mismo, una tras otra. Se
    /// detiene si el portal responde su página de error en la entrada en empresas seguidas.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
        var (ejercicio, mes) = EvaluadorDeclaraciones.UltimoMensualVencido(hoy);
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in await EmpresasActivasAsync(ct))
        {
            // La celda se evalúa y el intento se crea dentro del candado, para no encimarse con uno manual.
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
    /// Must match SinIntento in the annual and DIOT jobs.
    /// </summary>
    private static readonly EstadoCelda[] SinIntento =
        { EstadoCelda.EnOrden, EstadoCelda.NoAplica, EstadoCelda.SinConstancia, EstadoCelda.AunNoVence, EstadoCelda.Excluida };

    /// <summary>
    /// Returns null when there is no active e.firma, a live monthly attempt exists, or there is no
    /// detail. Otherwise it returns the cell's state.
    /// </summary>
    private async Task<EstadoCelda?> EstadoSiDebeIntentarseAsync(int empresaId, int ejercicio, int mes, CancellationToken ct)
    {
        if (!await ConEfirma().AnyAsync(e => e.Id == empresaId, ct)) return null;
        // Filters by company only, so any live monthly attempt blocks every period of that
        // company.
        if (await _intentos.Vivos(TipoDocumentoPortalSat.DeclaracionMensual).AnyAsync(i => i.EmpresaId == empresaId, ct)) return null;
        return (await _declaraciones.DetalleAsync(empresaId, FamiliaDeclaracion.Mensual, ejercicio, mes, ct))?.Resultado.Estado;
    }

    /// <summary>
    /// Unlike the annual job, there is no RFC length filter. Every active company with a full
    /// e.firma is listed, in Id order.
    /// </summary>
    private async Task<List<int>> EmpresasActivasAsync(CancellationToken ct) =>
        await ConEfirma().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    // Mismo criterio que el descargador de XML:
    // sin llave no se le puede preguntar al portal, así que gastar un pedido en ella sería tirarlo.
    private IQueryable<Empresa> ConEfirma() => _db.Empresas.Where(e =>
        e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null);
}
