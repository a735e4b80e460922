namespace DescargaXML.Core.VisorSat;

using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Job que descarga desde el Visor del SAT para las empresas activas con eFirma
/// (.cer + .key con su contraseña).
/// </summary>
public sealed class VisorSatJob(ServicioVisorSatPortal portal, ServicioIntentosPortalSat intentos, AppDbContext db) {
    private readonly ServicioVisorSatPortal _portal = portal;
    private readonly ServicioIntentosPortalSat _intentos = intentos;
    private readonly AppDbContext _db = db;

    /// <summary>
    /// Ventana en la que un intento exitoso y sin mensaje evita volver a intentar
    /// la descarga de la empresa.
    /// </summary>
    private static readonly TimeSpan Reciente = TimeSpan.FromDays(6);

    /// <summary>
    /// The company must be active and have all three eFirma parts stored; missing any one excludes
    /// it.
    /// </summary>
    private IQueryable<Empresa> ConEfirma() => _db.Empresas.Where(e =>
        e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null);

    private async Task<bool> DebeIntentarseAsync(int empresaId, CancellationToken ct) {
        // Checked per company, so one that is inactive or lacks any eFirma part is skipped.
        if (!await ConEfirma().AnyAsync(e => e.Id == empresaId, ct)) {
            return false; // quedó sin eFirma
        }

        const TipoDocumentoPortalSat tipo = TipoDocumentoPortalSat.VisorSat;

        // Ya hay un intento vivo de este tipo para la empresa.
        if (await _intentos.Vivos(tipo).AnyAsync(i => i.EmpresaId == empresaId, ct)) {
            return false;
        }

        // Ya hubo un intento exitoso y sin mensaje dentro de la ventana reciente.
        DateTime desde = _intentos.Ahora - Reciente;
        // A success that carries a message does not block a retry. With Ahora at day 10, successes
        // finished on day 4 or later block it.
        return !await _db.IntentosPortalSat.AnyAsync(
            i => i.EmpresaId == empresaId && i.TipoDocumento == tipo && i.Estado == EstadoIntentoPortalSat.Exitoso && i.Mensaje == null && i.TerminadoUtc >= desde, ct);
    }

    /// <summary>
    /// Descarga el Visor, una tras otra, de las empresas con eFirma que no tienen un intento vivo ni un éxito
    /// reciente; se detiene si el portal responde su página de error en la entrada en empresas seguidas.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct) {
        var empresas = await ConEfirma().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in empresas) {
            var intentoId = await _intentos.EnCandadoAsync(async () => await DebeIntentarseAsync(empresaId, ct)
                ? await _intentos.CrearIntentoAsync(empresaId, _portal.Tipo, OrigenLote.Automatico, EstadoIntentoPortalSat.Pendiente, ct)
                : (int?)null, ct);
            if (intentoId is null) {
                continue;
            }

            if (await _intentos.CorrerAutomaticoAsync(_portal, intentoId.Value, corte, ct)) {
                return;
            }
        }
    }
}
