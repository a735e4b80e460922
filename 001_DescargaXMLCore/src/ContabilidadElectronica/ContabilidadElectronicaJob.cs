using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// Solicita en el Portal del SAT la contabilidad electrónica de las empresas que tienen su
/// e.firma completa y a las que todavía les toca una pasada.
/// </summary>
public sealed class ContabilidadElectronicaJob
{
    private readonly ServicioContabilidadElectronicaPortal _portal;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly AppDbContext _db;

    public ContabilidadElectronicaJob(
        ServicioContabilidadElectronicaPortal portal, ServicioIntentosPortalSat intentos, AppDbContext db)
    {
        _portal = portal;
        _intentos = intentos;
        _db = db;
    }

    /// <summary>Empresas activas con certificado, llave privada y contraseña de la llave.</summary>
    private IQueryable<Empresa> ConEfirma()
        => _db.Empresas.Where(e => e.Activa
            && e.CertificadoCer != null
            && e.LlavePrivadaKey != null
            && e.PasswordLlaveCifrada != null);

    /// <summary>
    /// Checks run from cheapest to strictest: e.firma, a live attempt, exclusions, then a success
    /// this month. Any of them can veto.
    /// </summary>
    private async Task<bool> DebeIntentarseAsync(int empresaId, CancellationToken ct)
    {
        // Sin e.firma completa el portal no abre la sesión.
        if (!await ConEfirma().AnyAsync(e => e.Id == empresaId, ct)) return false;

        const TipoDocumentoPortalSat tipo = TipoDocumentoPortalSat.ContabilidadElectronica;

        // Ya hay un intento vivo de esta empresa: no se abre otro.
        var esperando = await _intentos.Vivos(tipo).AnyAsync(i => i.EmpresaId == empresaId, ct);
        if (esperando) return false;

        // Si el año pasado y el actual están cubiertos por una exclusión aplicable, no hay nada
        // que pedir.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(_intentos.Ahora));
        var anioCorte = hoy.Year - 1;
        var exclusiones = await ExclusionesContabilidad.DeAsync(_db, [empresaId], anioCorte, hoy.Year, ct);
        // Range yields two years, the previous and the current. Both must have an applicable
        // exclusion to skip the request. If only one is excluded, the request still goes ahead.
        if (Enumerable.Range(anioCorte, 2)
                .All(a => ExclusionesContabilidad.Aplicable(exclusiones, empresaId, a, 13) is not null))
            return false;

        // Una pasada exitosa sin mensaje en el mes en curso basta: no se repite.
        var (inicio, fin) = HoraMexico.MesEnCursoUtc(_intentos.Ahora);
        // Only a success with no message counts. A success that carried a message does not block
        // another attempt this month.
        var yaHecha = await _db.IntentosPortalSat
            .AnyAsync(i => i.EmpresaId == empresaId && i.TipoDocumento == tipo
                && i.Estado == EstadoIntentoPortalSat.Exitoso && i.Mensaje == null
                && i.TerminadoUtc >= inicio && i.TerminadoUtc < fin, ct);
        return !yaHecha;
    }

    /// <summary>
    /// Pide la contabilidad, una tras otra, a las empresas a las que todavía les toca una pasada este mes;
    /// se detiene si el portal responde su página de error en la entrada en empresas seguidas.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var empresas = await ConEfirma().OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);
        var corte = new CorteErroresEntrada();
        foreach (var empresaId in empresas)
        {
            var intentoId = await _intentos.EnCandadoAsync(async () => await DebeIntentarseAsync(empresaId, ct)
                ? await _intentos.CrearIntentoAsync(empresaId, _portal.Tipo, OrigenLote.Automatico, EstadoIntentoPortalSat.Pendiente, ct)
                : (int?)null, ct);
            if (intentoId is null) continue;

            if (await _intentos.CorrerAutomaticoAsync(_portal, intentoId.Value, corte, ct))
                return;
        }
    }
}
