using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

// Lo que la IA puede pedirle al portal del SAT y lo que recibe de vuelta. Va sobre el servicio
// normal de intentos: la petición se encola y la atiende el planificador. Desde una IA solo se
// admite una petición de cada documento cada treinta días por empresa.
public sealed class FachadaPortalMcp
{
    /// <summary>
    /// The same value sets both the rejection and the next possible request date.
    /// </summary>
    public const int DiasEntrePeticiones = 30;

    private readonly AppDbContext db;
    private readonly ServicioIntentosPortalSat intentos;

    public FachadaPortalMcp(AppDbContext db, ServicioIntentosPortalSat intentos)
    {
        this.db = db;
        this.intentos = intentos;
    }

    /// <summary>
    /// The default arm sends every other value, including undefined ones, to the IMSS opinion.
    /// </summary>
    public static TipoDocumentoPortalSat TipoDe(DocumentoPortalMcp documento) => documento switch
    {
        DocumentoPortalMcp.Constancia => TipoDocumentoPortalSat.Constancia,
        DocumentoPortalMcp.OpinionSat => TipoDocumentoPortalSat.Opinion,
        _ => TipoDocumentoPortalSat.OpinionImss,
    };

    // Si <c>masReciente</c> es falso y ya hay uno de este mes, se devuelve sin pedir nada.
    // Si no, se revisa la espera entre peticiones y se encola una nueva bajo el candado.
    public async Task<PeticionPortalMcp> PedirAsync(
        int? usuarioId,
        int empresaId,
        DocumentoPortalMcp documento,
        bool masReciente,
        CancellationToken ct)
    {
        // La revisión de que la empresa es suya se hace antes que nada.
        if (!(await new Acceso.AccesoEmpresas(db, usuarioId).PuedeAsync(empresaId, ct)))
        {
            // A company the user cannot reach gets the same answer as one that does not exist.
            return new PeticionPortalMcp(
                ResultadoPeticionPortalMcp.EmpresaNoExiste, "La empresa no existe.");
        }

        // The time is read once, before waiting for the lock, so the month lookup and the
        // waiting-period check use the same instant.
        var ahora = intentos.Ahora;

        // El de este mes se busca antes de tomar el candado: así el candado solo lo toma quien
        // de verdad va a pedirle el documento al SAT.
        if (!masReciente)
        {
            var delMes = await DelMesAsync(empresaId, documento, ahora, ct);
            if (delMes is not null)
            {
                return new PeticionPortalMcp(
                    ResultadoPeticionPortalMcp.DocumentoDelMes,
                    "Ya hay uno obtenido este mes; no se pidió otro. Si necesitas uno más reciente, "
                    + "vuelve a pedirlo con mas_reciente = true.",
                    delMes);
            }
        }

        // Revisar la espera y apuntar la petición van bajo el mismo candado, para que dos
        // peticiones a la vez no pasen las dos.
        return await intentos.EnCandadoAsync(() => PedirSinDelMesAsync(
                usuarioId, empresaId, documento, ahora, ct),
            ct);
    }

    private async Task<PeticionPortalMcp> PedirSinDelMesAsync(
        int? usuarioId, int empresaId, DocumentoPortalMcp documento, DateTime ahora,
        CancellationToken ct)
    {
        var tipo = TipoDe(documento);

        // La última petición de este documento hecha desde una IA para la empresa.
        DateTime? ultima = await db.IntentosPortalSat
            .AsNoTracking()
            .Where(i => i.EmpresaId == empresaId
                    && i.TipoDocumento == tipo
                    && i.Origen == OrigenLote.Ia)
            .OrderByDescending(i => i.CreadoUtc)
            .Select(i => (DateTime?)i.CreadoUtc)
            .FirstOrDefaultAsync(ct);

        // The window is open at its lower end: with a last request at 10:00 on day 1 and now at
        // 10:00 on day 31, u equals now minus 30 days and a new request is allowed. Only requests
        // whose origin is Ia count, and a company with none always gets through.
        if (ultima is { } u && u > ahora.AddDays(-DiasEntrePeticiones))
        {
            return new PeticionPortalMcp(
                ResultadoPeticionPortalMcp.LimiteClaude,
                $"Ya se pidió este documento desde una IA en los últimos {DiasEntrePeticiones} "
                + "días.",
                ultimaPeticionUtc: u,
                proximaPeticionPosibleUtc: u.AddDays(DiasEntrePeticiones));
        }

        // Sin todo el e.firma no hay quien se lo pueda pedir al portal: se dice antes de
        // encolar, para no dejar colgado un intento en "en progreso" a la espera de un
        // certificado que ya se sabe que no va a llegar.
        bool tieneEFirma = await db.Empresas.AsNoTracking()
            .AnyAsync(e => e.Id == empresaId
                        && e.CertificadoCer != null
                        && e.LlavePrivadaKey != null
                        && e.PasswordLlaveCifrada != null,
                      ct);
        if (!tieneEFirma)
        {
            return new PeticionPortalMcp(
                ResultadoPeticionPortalMcp.SinEfirma,
                "La empresa no tiene la e.firma completa (certificado, llave y contraseña), así "
                + "que no se puede consultar el portal. Cárgala en la web y vuelve a pedirlo.");
        }

        // This runs already inside the lock. Origin Ia makes the new attempt count for the next
        // thirty-day check.
        var solicitud = await intentos.SolicitarDentroDelCandadoAsync(
            empresaId, tipo, ct, origen: OrigenLote.Ia, usuarioId: usuarioId);
        // Si no se encoló, el motor está ocupado; se devuelve el mensaje del servicio.
        if (!solicitud.Encolado)
        {
            return new PeticionPortalMcp(
                ResultadoPeticionPortalMcp.Rechazada, solicitud.Mensaje);
        }

        return new PeticionPortalMcp(
            ResultadoPeticionPortalMcp.Encolada, solicitud.Mensaje, intentoId: solicitud.IntentoId);
    }

    // El más reciente obtenido en el mes en curso (hora de México), si lo hay.
    private async Task<DocumentoDelMesMcp?> DelMesAsync(
        int empresaId, DocumentoPortalMcp documento, DateTime ahoraUtc, CancellationToken ct)
    {
        if (documento == DocumentoPortalMcp.Constancia)
        {
            // The range is half-open, so a certificate downloaded exactly at the start of next
            // month is left out.
            var (inicio, fin) = HoraMexico.MesEnCursoUtc(ahoraUtc);

            var constancia = await db.ConstanciasFiscales
                .AsNoTracking()
                .Where(x => x.EmpresaId == empresaId
                    && x.DescargadaUtc >= inicio
                    && x.DescargadaUtc < fin)
                .OrderByDescending(x => x.DescargadaUtc)
                .ThenByDescending(x => x.Id)
                .Select(x => new { x.Id, x.DescargadaUtc })
                .FirstOrDefaultAsync(ct);

            if (constancia is null)
            {
                return null;
            }

            // Regimes are joined in start-date order. A certificate with none yields an empty
            // string.
            var regimenes = await db.RegimenesConstancia.AsNoTracking()
                .Where(r => r.ConstanciaFiscalId == constancia.Id)
                .OrderBy(r => r.FechaInicio).ThenBy(r => r.Id)
                .Select(r => r.Clave + " " + r.Descripcion)
                .ToListAsync(ct);

            return new DocumentoDelMesMcp(constancia.Id, constancia.DescargadaUtc, new Dictionary<string, string>
            {
                ["regimenes"] = string.Join("; ", regimenes),
            });
        }

        var institucion = documento == DocumentoPortalMcp.OpinionImss
            ? InstitucionOpinion.Imss
            : InstitucionOpinion.Sat;
        // Opinions are matched by their stored month key, not by download time as the certificate
        // is.
        int mes = HoraMexico.ClaveMes(ahoraUtc);

        var opinion = await db.OpinionesCumplimiento
            .AsNoTracking()
            .Where(x => x.EmpresaId == empresaId
                && x.Institucion == institucion
                && x.Mes == mes)
            .OrderByDescending(x => x.DescargadaUtc)
            .ThenByDescending(x => x.Id)
            .Select(x => new { x.Id, x.DescargadaUtc, x.Sentido, x.ValorSat, x.Folio })
            .FirstOrDefaultAsync(ct);

        return opinion is null
            ? null
            : new DocumentoDelMesMcp(opinion.Id, opinion.DescargadaUtc, new Dictionary<string, string>
            {
                ["sentido"] = opinion.Sentido.ToString(),
                ["valor"] = opinion.ValorSat,
                ["folio"] = opinion.Folio,
            });
    }
}
