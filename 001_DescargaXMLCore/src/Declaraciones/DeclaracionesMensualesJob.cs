using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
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
