/*
 * Reads the single HTTPS configuration row and reports up to two installation pending items. One
 * is raised when the certificate task has not reported and one when the certificate is near or
 * past expiry, each under a fixed key listed in Claves. The current time comes from the injected
 * TimeProvider, and every item points to the same configuration page.
 */
using System.Globalization;
using DescargaXML.Core.Certificados;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// HTTPS del portal: tareas de certificados apagadas o certificado
/// cerca de vencer.
/// </summary>
public sealed class FuenteCertificadoHttps : IFuenteInstalacion
{
    /// <summary>
    /// These keys pair with the types in Claves and identify each item of this source.
    /// </summary>
    public const string ClaveCertificado = "Certificado";
    public const string ClaveTarea = "Tarea";
    public const string Enlace = "/Configuracion/Certificado";

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    /// <summary>
    /// Lists every type and key pair that DetectarAsync can produce.
    /// </summary>
    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
    [
        (TipoPendiente.CertificadoHttpsPorVencer, ClaveCertificado),
        (TipoPendiente.TareaCertificadosSinReportar, ClaveTarea)
    ];

    public FuenteCertificadoHttps(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    public async Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(DateOnly hoyMexico, CancellationToken ct)
    {
        // Only the row with Id 1 is read.
        var config = await _db.ConfiguracionesHttps.AsNoTracking().FirstOrDefaultAsync(c => c.Id == 1, ct);
        // Nothing is reported when the row is missing, or when the domain is blank and HTTPS is
        // inactive.
        if (config is null || (string.IsNullOrWhiteSpace(config.Dominio) && !config.Activo))
            return [];

        var ahoraUtc = _reloj.GetUtcNow().UtcDateTime;
        var detectados = new List<PendienteInstalacionDetectado>();

        // Whether the last review is too old is decided by ReglasCertificadoHttps from
        // UltimaRevisionUtc and the current UTC time.
        if (ReglasCertificadoHttps.TareaSinReportar(config.UltimaRevisionUtc, ahoraUtc))
            detectados.Add(new PendienteInstalacionDetectado(
                TipoPendiente.TareaCertificadosSinReportar, ClaveTarea, SeveridadPendiente.Alta,
                "La tarea de certificados no está corriendo, así que los cambios de HTTPS no se aplican. Corre Instalar.exe y elige Reparar en el servidor.",
                Enlace));

        // Expiry is checked only when HTTPS is active and an expiry date is stored.
        if (config.Activo && config.VenceUtc is { } vence)
        {
            // This is negative once the certificate has already expired.
            var restante = vence - ahoraUtc;
            // Reported from 30 days before expiry, always Alta, the highest severity.
            if (restante <= TimeSpan.FromDays(30))
            {
                // The expiry is converted to Mexico time before being formatted as a date.
                var fecha = HoraMexico.DesdeUtc(vence).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                var severidad = SeveridadPendiente.Alta;
                // Zero or negative time left gives the "venció" text. Otherwise the days are
                // rounded up, so 2.3 days left shows "en 3 días".
                var descripcion = restante <= TimeSpan.Zero
                    ? $"El certificado HTTPS venció el {fecha}. Revisa Certificado HTTPS en Configuración."
                    : $"El certificado HTTPS vence el {fecha} (en {Math.Ceiling(restante.TotalDays)} días). Revisa Certificado HTTPS en Configuración.";
                detectados.Add(new PendienteInstalacionDetectado(
                    TipoPendiente.CertificadoHttpsPorVencer, ClaveCertificado, severidad, descripcion, Enlace));
            }
        }

        return detectados;
    }
}
