using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>El recorrido del relleno de la DIOT. Casi idéntico a <see cref="DeclaracionesMensualesJob"/>,
/// con la familia propia de la DIOT.</summary>
public sealed class DiotMensualJob
{
    private readonly ServicioDeclaraciones _declaraciones;
    private readonly ServicioDiotPortal _portal;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly AppDbContext _db;

    public DiotMensualJob(ServicioDeclaraciones declaraciones, ServicioDiotPortal portal,
        ServicioIntentosPortalSat intentos, AppDbContext db)
    {
        _declaraciones = declaraciones;
        _portal = portal;
        _intentos = intentos;
        _db = db;
    }

    /// <summary>
    /// Consulta en el portal la DIOT del último mes ya vencido de cada empresa con e.firma cuya celda lo pide;
    /// nada antes de que empiece la nueva DIOT. Igual que las declaraciones mensuales, un intento por empresa,
    /// una tras otra, con el mismo corte.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
        var ultimo = EvaluadorDeclaraciones.UltimoPeriodoVencido(FamiliaDeclaracion.Diot, hoy);
        if (ultimo is null) return;
        var (ejercicio, mes) = ultimo.Value;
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
    /// Same order as the sibling jobs: e.firma first, then live DIOT attempts, then the Diot
    /// detail. Any of these can give null.
    /// </summary>
    private async Task<EstadoCelda?> EstadoSiDebeIntentarseAsync(int empresaId, int ejercicio, int mes, CancellationToken ct)
    {
        if (!await ConEfirma().AnyAsync(e => e.Id == empresaId, ct)) return null;
        // Any live DIOT attempt of the company blocks it, whatever the period.
        if (await _intentos.Vivos(TipoDocumentoPortalSat.Diot).AnyAsync(i => i.EmpresaId == empresaId, ct)) return null;
        return (await _declaraciones.DetalleAsync(empresaId, FamiliaDeclaracion.Diot, ejercicio, mes, ct))?.Resultado.Estado;
    }

    /// <summary>
    /// Same five states as the monthly and annual jobs.
    /// </summary>
    private static readonly EstadoCelda[] SinIntento = { EstadoCelda.EnOrden, EstadoCelda.NoAplica, EstadoCelda.SinConstancia, EstadoCelda.AunNoVence, EstadoCelda.Excluida };

    /// <summary>
    /// Every active company with a full e.firma, in Id order. RFC length is not filtered.
    /// </summary>
    private async Task<List<int>> EmpresasActivasAsync(CancellationToken ct) =>
        await ConEfirma().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);

    // Se mantiene el criterio de la e.firma para no gastar intento en RFCs sin firma.
    private IQueryable<Empresa> ConEfirma() => _db.Empresas.Where(e =>
        e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null);
}
