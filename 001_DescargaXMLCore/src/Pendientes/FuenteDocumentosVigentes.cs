/*
 * Builds the list of pending documents for one company from stored data: a missing, unreadable,
 * expired or soon-expiring e.firma, no constancia for the current month, stale SAT or IMSS
 * compliance opinions, and expiring CSDs. DetectarAsync runs these checks in that order and
 * appends each finding to one list. OpinionFaltanteAsync and CsdPorVencerAsync hold the database
 * queries, and VenceEfirma reads the certificate expiry. Every comparison is done in whole
 * calendar days against hoyMexico.
 */
using System.Security.Cryptography.X509Certificates;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Documentos que el cliente hace vigentes o que se le están venciendo. Todos salen de los
/// datos del trabajo, sin consultar al SAT.
/// </summary>
/// <remarks>
/// La vigencia de la constancia la dice el SAT y no se puede recalcular: por eso se le pide
/// una cada principio de mes y aquí solo se avisa de que falta.
/// </remarks>
public sealed class FuenteDocumentosVigentes : IFuentePendientes
{
    /// <summary>Días antes del vencimiento de la e.firma a partir de los que se avisa.</summary>
    public const int DiasAvisoEfirma = 30;

    /// <summary>
    /// An opinion downloaded more than this many days ago is reported as stale, with a due date of
    /// its download date plus this many days.
    /// </summary>
    public const int DiasOpinionVigente = 35;
    /// <summary>
    /// Up to this day of the month no missing-constancia warning is raised, so the warning starts
    /// on day 6.
    /// </summary>
    public const int UltimoDiaSinAvisoConstancia = 5;

    /// <summary>
    /// Look-back window in days for the company's own issued CFDIs that still lack the fiscal
    /// reading in CsdPorVencerAsync.
    /// </summary>
    public const int DiasUsoCsd = 30;

    /// <summary>
    /// An expiring CSD with this many days left or fewer gets Alta instead of Media.
    /// </summary>
    public const int DiasAltaCsd = 7;

    private readonly AppDbContext _db;
    private readonly IDetectorNominaImss _detectorNomina;
    private readonly CertificadosCsdEmpresa _certificadosCsd;

    /// <summary>
    /// When no CertificadosCsdEmpresa is passed, one is built on the same context.
    /// </summary>
    public FuenteDocumentosVigentes(AppDbContext db, IDetectorNominaImss detectorNomina, CertificadosCsdEmpresa? certificadosCsd = null) { _db = db; _detectorNomina = detectorNomina; _certificadosCsd = certificadosCsd ?? new(db); }

    public FuentePendientes Fuente => FuentePendientes.DocumentosVigentes;

    /// <summary>
    /// Returns every detected pending for the company. An empty list means nothing is pending.
    /// </summary>
    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var lista = new List<PendienteDetectado>();
        var enlaceEmpresa = $"/Empresas/Editar/{empresa.Id}";

        // --- e.firma ---
        if (empresa.CertificadoCer is not { Length: > 0 } || empresa.LlavePrivadaKey is not { Length: > 0 } || string.IsNullOrEmpty(empresa.PasswordLlaveCifrada))
        {
            // Sin e.firma no se baja nada del SAT: es un pendiente aparte, no una opinión que falte.
            lista.Add(new PendienteDetectado(TipoPendiente.DocumentoFaltante, "SinEfirma", null, null, SeveridadPendiente.Alta,
                "La empresa no tiene e.firma cargada: Control Agent no puede bajar su constancia, sus opiniones ni sus declaraciones.", enlaceEmpresa, hoyMexico));
        }
        else
        {
            // A null date means the certificate could not be parsed. Expiring today gives 0 days
            // and a Media warning. Exactly 30 days left still warns, while 31 days gives nothing.
            var vence = VenceEfirma(empresa.CertificadoCer);
            if (vence is null)
                lista.Add(new PendienteDetectado(TipoPendiente.EfirmaPorVencer, "Efirma", null, null, SeveridadPendiente.Alta, "No se pudo leer el certificado de la e.firma.", enlaceEmpresa, hoyMexico));
            else if (vence.Value < hoyMexico)
                lista.Add(new PendienteDetectado(TipoPendiente.EfirmaPorVencer, "Efirma", null, null, SeveridadPendiente.Alta,
                    $"La e.firma venció el {vence.Value:dd/MM/yyyy}.", enlaceEmpresa, vence.Value));
            else if (vence.Value.DayNumber - hoyMexico.DayNumber <= DiasAvisoEfirma)
                lista.Add(new PendienteDetectado(TipoPendiente.EfirmaPorVencer, "Efirma", null, null, SeveridadPendiente.Media,
                    $"La e.firma vence el {vence.Value:dd/MM/yyyy} (en {vence.Value.DayNumber - hoyMexico.DayNumber} días).", enlaceEmpresa, vence.Value));
        }

        // --- Constancia de situación fiscal ---
        // Pasados los primeros días del mes se espera una constancia descargada en el mes en curso.
        if (hoyMexico.Day > UltimoDiaSinAvisoConstancia)
        {
            // Coarse UTC prefilter that starts two days before the first of the month, so
            // downloads stored in UTC near the month boundary are still fetched. The exact month
            // test is done below after converting to Mexico time.
            var desdeUtc = new DateTime(hoyMexico.Year, hoyMexico.Month, 1).AddDays(-2);
            var fechas = await _db.ConstanciasFiscales.AsNoTracking()
                .Where(c => c.EmpresaId == empresa.Id && c.DescargadaUtc >= desdeUtc)
                .Select(c => c.DescargadaUtc)
                .ToListAsync(ct);
            // A download counts only if its Mexico-local year and month equal today's.
            var delMes = fechas.Any(f =>
            {
                var local = HoraMexico.DesdeUtc(f);
                return local.Year == hoyMexico.Year && local.Month == hoyMexico.Month;
            });
            // The reported due date is the 5th of the current month.
            if (!delMes)
                lista.Add(new PendienteDetectado(TipoPendiente.DocumentoFaltante, "Constancia", null, null, SeveridadPendiente.Media,
                    $"No hay constancia de situación fiscal de {VentanaPendientes.NombreMes(hoyMexico.Month)} {hoyMexico.Year}.",
                    "/Constancias", new DateOnly(hoyMexico.Year, hoyMexico.Month, 5)));
        }

        // --- Opinión de cumplimiento del SAT ---
        var opinionSat = await OpinionFaltanteAsync(empresa.Id, InstitucionOpinion.Sat, "OpinionSat", "SAT", hoyMexico, ct);
        // A null result means an opinion exists and is still current.
        if (opinionSat is not null) lista.Add(opinionSat);

        // --- Opinión de cumplimiento del IMSS ---
        // Solo si hay un último recibo de nómina no asimilado.
        var tieneRecibo = await _detectorNomina.UltimoReciboNoAsimiladoAsync(empresa.Id, hoyMexico, ct) is not null;
        // The IMSS opinion is only checked when the detector finds a last payroll receipt that is
        // not assimilated.
        if (tieneRecibo)
        {
            var opinionImss = await OpinionFaltanteAsync(empresa.Id, InstitucionOpinion.Imss, "OpinionImss", "IMSS", hoyMexico, ct);
            if (opinionImss is not null) lista.Add(opinionImss);
        }

        // --- Certificados de sello digital ---
        var csd = await CsdPorVencerAsync(empresa, hoyMexico, ct);
        // CSD findings go last, after the opinions.
        lista.AddRange(csd);

        return lista;
    }

    /// <summary>
    /// Takes the newest download date for that institution. With no opinion at all, the due date is
    /// today. Otherwise it counts local days since the download: 35 days returns null, while 36
    /// days is stale with a due date one day in the past.
    /// </summary>
    private async Task<PendienteDetectado?> OpinionFaltanteAsync(int empresaId, InstitucionOpinion institucion, string clave, string nombre, DateOnly hoyMexico, CancellationToken ct)
    {
        var ultima = await _db.OpinionesCumplimiento.AsNoTracking()
            .Where(o => o.EmpresaId == empresaId && o.Institucion == institucion)
            .OrderByDescending(o => o.DescargadaUtc)
            .Select(o => (DateTime?)o.DescargadaUtc)
            .FirstOrDefaultAsync(ct);

        if (ultima is null)
            return new PendienteDetectado(TipoPendiente.DocumentoFaltante, clave, null, null, SeveridadPendiente.Media,
                $"No hay ninguna opinión de cumplimiento del {nombre}.", "/Opiniones", hoyMexico);

        // Converting to Mexico time first keeps a late-evening local download, already the next
        // day in UTC, on its local calendar day.
        var fecha = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ultima.Value));
        var dias = hoyMexico.DayNumber - fecha.DayNumber;
        return dias > DiasOpinionVigente
            ? new PendienteDetectado(TipoPendiente.DocumentoFaltante, clave, null, null, SeveridadPendiente.Media,
                $"La última opinión de cumplimiento del {nombre} es del {fecha:dd/MM/yyyy} (hace {dias} días).",
                "/Opiniones", fecha.AddDays(DiasOpinionVigente))
            : null;
    }

    /// <summary>Fecha en que vence la e.firma, o null si no se puede leer.</summary>
    public static DateOnly? VenceEfirma(byte[] cer)
    {
        try
        {
            // NotAfter is given in the machine's local time, so the date taken is that local date.
            using var cert = X509CertificateLoader.LoadCertificate(cer);
            return DateOnly.FromDateTime(cert.NotAfter);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Only CryptographicException becomes null, which DetectarAsync reports as an
            // unreadable e.firma. Other exceptions propagate.
            return null;
        }
    }

    private async Task<IReadOnlyList<PendienteDetectado>> CsdPorVencerAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var lista = new List<PendienteDetectado>();
        // Midnight DiasUsoCsd days before today, compared directly with each CFDI's Fecha.
        var desdeLocal = hoyMexico.AddDays(-DiasUsoCsd).ToDateTime(TimeOnly.MinValue);
        var faltanFacturasSinLectura = await _db.Cfdis.AsNoTracking()
            .AnyAsync(c => c.EmpresaId == empresa.Id && c.RfcEmisor == empresa.Rfc
                && c.Fecha >= desdeLocal && c.RutaArchivo != null && !c.LecturaFiscalV17, ct);

        // If any issued CFDI in the window with a stored file lacks LecturaFiscalV17, certificates
        // are not re-evaluated. The company's open CsdPorVencer pendientes already saved are
        // returned unchanged, copied into PendienteDetectado.
        if (faltanFacturasSinLectura)
        {
            var cargados = await _db.Pendientes.AsNoTracking()
                .Where(p => p.EmpresaId == empresa.Id && p.Tipo == TipoPendiente.CsdPorVencer
                    && p.Estado == EstadoPendiente.Abierto)
                .ToListAsync(ct);
            lista.AddRange(cargados.Select(p => new PendienteDetectado(p.Tipo, p.Clave, p.Ejercicio, p.Periodo,
                p.Severidad, p.Motivo, p.Enlace, p.Vencimiento)));
            return lista;
        }

        var enlaceEmpresa = $"/Empresas/Editar/{empresa.Id}";
        // Each certificate becomes its number plus an expiry date taken from VenceUtc converted to
        // the server's local time.
        var certificados = (await _certificadosCsd.ObtenerAsync(empresa.Id, empresa.Rfc, hoyMexico, ct))
            .Select(c => (c.NumeroCertificado, Fin: DateOnly.FromDateTime(c.VenceUtc.ToLocalTime()))).ToList();
        // If any certificate is still valid today, expired ones are not reported, since
        // facturación can continue with it.
        var haySustituto = certificados.Any(c => c.Fin >= hoyMexico);

        foreach (var (numero, fin) in certificados)
        {
            // Each certificate gets its own key "Csd:" plus its number. For valid ones, 7 days
            // left gives Alta, 8 to 30 days gives Media, and 31 days gives nothing.
            if (fin < hoyMexico && !haySustituto)
                lista.Add(new PendienteDetectado(TipoPendiente.CsdPorVencer, $"Csd:{numero}", null, null, SeveridadPendiente.Alta,
                    $"El CSD {numero} venció el {fin:dd/MM/yyyy}: la empresa no puede facturar hasta renovarlo.", enlaceEmpresa, fin));
            else if (fin >= hoyMexico && fin.DayNumber - hoyMexico.DayNumber <= 30)
            {
                var dias = fin.DayNumber - hoyMexico.DayNumber;
                var severidad = dias <= DiasAltaCsd ? SeveridadPendiente.Alta : SeveridadPendiente.Media;
                lista.Add(new PendienteDetectado(TipoPendiente.CsdPorVencer, $"Csd:{numero}", null, null, severidad,
                    $"El CSD {numero} vence el {fin:dd/MM/yyyy} (en {dias} días).", enlaceEmpresa, fin));
            }
        }

        // May be empty when no certificate is expired without a substitute or close to expiring.
        return lista;
    }
}
