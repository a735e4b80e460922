/*
 * Flags cancelled CFDIs of types I, N and P whose cancellation came at or after the presentation
 * of the monthly declaration for their flow month. Cancelled documents and monthly declarations
 * are each loaded once, then matched in memory by the year and month of FechaFlujo. Each match
 * becomes a pending item with a Spanish reason, a severity that depends on direction, and a link
 * to the CFDI list filtered to that month and counterpart.
 */
using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

public sealed class FuenteCancelacionesTardias(AppDbContext db) : IFuentePendientes
{
    /// <summary>
    /// Used only to print the period with Spanish month names in the reason text.
    /// </summary>
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    public FuentePendientes Fuente => FuentePendientes.CancelacionesTardias;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Only periods inside the review window (this year and the previous one) are read.
        var primerEjercicio = VentanaPendientes.PrimerEjercicio(hoyMexico);
        // FlujoDesde limits the query to documents from January 1 of the first window year.
        var cancelados = await db.Cfdis
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id
                     && c.EsCancelado
                     && (c.FechaCancelacionSat != null || c.FechaDeteccionCancelacionUtc != null)
                     && (c.TipoComprobante == "I" || c.TipoComprobante == "N" || c.TipoComprobante == "P"))
            .FlujoDesde(new DateTime(primerEjercicio, 1, 1))
            .ToListAsync(ct);

        // An empty result here skips the declarations query.
        if (cancelados.Count == 0)
            return [];

        // The monthly declarations of the company: a period counts as reported once presented.
        var declaraciones = await db.DeclaracionesSat.AsNoTracking()
            .Where(d => d.EmpresaId == empresa.Id && d.Familia == FamiliaDeclaracion.Mensual && d.Ejercicio >= primerEjercicio)
            .Select(d => new { d.Ejercicio, d.Periodo, d.FechaPresentacion })
            .ToListAsync(ct);

        var detectados = new List<PendienteDetectado>();
        // Sorting by flow date and then Id keeps the output order stable between runs.
        foreach (var c in cancelados.OrderBy(c => c.FechaFlujo()).ThenBy(c => c.Id))
        {
            var flujo = c.FechaFlujo();
            // The SAT's cancellation date, or the moment it was detected, in Mexico time.
            var cancelacion = c.FechaCancelacionSat ?? HoraMexico.DesdeUtc(c.FechaDeteccionCancelacionUtc!.Value);
            // Flags only when that month's declaration was presented at or before the
            // cancellation; an unreported month is skipped.
            var presentada = declaraciones
                .Where(d => d.Ejercicio == flujo.Year && d.Periodo == flujo.Month)
                .OrderBy(d => d.FechaPresentacion)
                .FirstOrDefault();
            // The earliest presentation for the month decides. If February's first declaration was
            // presented on the 17th of March, a cancellation on the 20th is flagged and one on the
            // 10th is skipped.
            if (presentada is null || presentada.FechaPresentacion > cancelacion)
                continue;

            // A CFDI is treated as emitted when the company RFC matches the issuer, ignoring case.
            // Otherwise it is treated as received.
            var emitido = string.Equals(c.RfcEmisor, empresa.Rfc, StringComparison.OrdinalIgnoreCase);
            var rfcContraparte = emitido ? c.RfcReceptor : c.RfcEmisor;
            // If the counterpart has no name, its RFC is used instead.
            var nombre = (emitido ? c.NombreReceptor : c.NombreEmisor) ?? rfcContraparte;
            // For example, a March flow month prints as "marzo" followed by the year.
            var periodo = new DateTime(flujo.Year, flujo.Month, 1).ToString("MMMM yyyy", EsMx);
            // The reason is trimmed to MaxMotivo, the reconciler's length limit.
            var motivo = TextoPendiente.Recortar(string.Create(CultureInfo.InvariantCulture,
                $"CFDI {(emitido ? "emitido a" : "recibido de")} {nombre} cancelado el {cancelacion:dd/MM/yyyy}, después de presentar la declaración de {periodo}."), ReconciliadorPendientes.MaxMotivo);
            // The upper-cased UUID is the item's key. Emitted documents get Media severity and
            // received ones get Baja.
            detectados.Add(new PendienteDetectado(
                TipoPendiente.CancelacionTardia, c.Uuid.ToUpperInvariant(), flujo.Year, flujo.Month,
                emitido ? SeveridadPendiente.Media : SeveridadPendiente.Baja,
                motivo, Enlace(empresa.Id, flujo.Year, flujo.Month, rfcContraparte)));
        }

        return detectados;
    }

    /// <summary>
    /// Builds a relative link covering the whole month. For February of a leap year, Desde is the
    /// 1st and Hasta is the 29th, through DaysInMonth. The RFC is escaped for the query string.
    /// </summary>
    private static string Enlace(int empresaId, int anio, int mes, string rfcContraparte)
    {
        var desde = new DateTime(anio, mes, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var hasta = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"/Cfdis?Filtrado=true&EmpresaIds={empresaId}&Desde={desde}&Hasta={hasta}&Estatus={EstatusCfdiFiltro.Cancelados}&RfcContraparte={Uri.EscapeDataString(rfcContraparte)}";
    }
}
