using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

public sealed class FuenteCancelacionesTardias(AppDbContext db) : IFuentePendientes
{
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    public FuentePendientes Fuente => FuentePendientes.CancelacionesTardias;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Only cancellations whose start is on or after this UTC cut-off are read, so the scan
        // never reaches further back than the months the cut-off table keeps.
        var fechaInicioMax = HoraMexico.ACorteUtc(HoraMexico.PrimerDiaMesSiguienteAHace(hoyMexico, EmpresaEjercicioInicial.MesesEnTablaCorteMinimos - 1));
        var canceladosConFlujo = await db.CfdiEncabezado
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id
                     && c.Estatus == EstatusCfdi.Cancelado
                     && c.FechaInicioCancelacion != null
                     && c.FechaInicioCancelacion >= fechaInicioMax
                     && (c.Tipo == TipoCfdi.Ingreso || c.Tipo == TipoCfdi.Nomina || c.Tipo == TipoCfdi.Pago))
            .Select(c => new { c.Lado, c.RfcEmisor, c.RfcReceptor, c.FechaInicioCancelacion!.Value })
            .ToListAsync(ct);

        // An empty result here skips the remaining three queries.
        if (canceladosConFlujo.Count == 0)
            return [];

        // DefaultIfEmpty(0) keeps MinAsync from throwing when the company has no cuts, and 0 then
        // turns off the first-year check below.
        var primerEjercicio = await db.CortesDescarga.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id)
            .Select(c => c.Ejercicio)
            .DefaultIfEmpty(0)
            .MinAsync(ct);

        var flujos = await db.CfdiEncabezado
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id
                     && c.Estatus != EstatusCfdi.Cancelado
                     && c.FechaTimbre != null
                     && (c.Tipo == TipoCfdi.Ingreso || c.Tipo == TipoCfdi.Nomina || c.Tipo == TipoCfdi.Pago))
            .Select(c => new { c.Lado, c.RfcEmisor, c.RfcReceptor, c.FechaTimbre!.Value })
            .ToListAsync(ct);

        var cortes = await db.CortesDescarga.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id)
            .Select(c => new { c.Ejercicio, c.MesInicial, c.FechaPresentacion })
            .ToListAsync(ct);

        // One group per side, counterparty and calendar month of the cancellation start. The
        // counterparty is the receiver for issued CFDIs and the issuer otherwise. Year-month order
        // fixes the output order.
        var porGrupo = canceladosConFlujo
            .GroupBy(c => new
            {
                c.Lado,
                RfcContraparte = c.Lado == LadoCfdi.Emitido ? c.RfcReceptor : c.RfcEmisor,
                c.Value.Year,
                c.Value.Month,
            })
            .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
            .ToList();

        var detectados = new List<PendienteDetectado>();
        foreach (var grupo in porGrupo)
        {
            var ventana = HoraMexico.VentanaPorPeriodo(grupo.Key.Year, grupo.Key.Month);
            var limiteSatMayor = ventana.FinPresentacionSat.AddYears(5);
            // Earliest live CFDI with the same side, counterparty and month, stamped no later than
            // the group's latest cancellation.
            var flujoMenorCoincidente = flujos
                .Where(f => f.Lado == grupo.Key.Lado
                         && (grupo.Key.Lado == LadoCfdi.Emitido ? f.RfcReceptor : f.RfcEmisor) == grupo.Key.RfcContraparte
                         && f.Value.Year == grupo.Key.Year
                         && f.Value.Month == grupo.Key.Month
                         && f.Value <= grupo.Max(c => c.Value))
                .OrderBy(f => f.Value)
                .FirstOrDefault();
            if (flujoMenorCoincidente is null)
                continue;
            var corteFlujo = cortes.FirstOrDefault(c => c.Ejercicio == flujoMenorCoincidente.Value.Year && c.MesInicial == flujoMenorCoincidente.Value.Month);
            // Flags only when that month's cut was presented at or before the latest cancellation,
            // in Mexico time; an unreported month is skipped.
            if (corteFlujo is null || corteFlujo.FechaPresentacion > HoraMexico.DesdeUtc(grupo.Max(c => c.Value)))
                continue;
            if (primerEjercicio > 0 && grupo.Key.Year < primerEjercicio)
                continue;
            // Groups stop being flagged once today passes the SAT presentation deadline plus five
            // years.
            if (hoyMexico.ToDateTime(TimeOnly.MinValue) > limiteSatMayor)
                continue;

            var enlace = Enlace(empresa.Id, grupo.Key.Year, grupo.Key.Month, grupo.Key.RfcContraparte);
            var periodo = new DateTime(grupo.Key.Year, grupo.Key.Month, 1).ToString("MMMM yyyy", EsMx);
            // Only the last four characters go in the title; a shorter RFC is kept whole.
            var rfcCorto = grupo.Key.RfcContraparte.Length >= 4
                ? grupo.Key.RfcContraparte[^4..]
                : grupo.Key.RfcContraparte;
            var titulo = $"CFDIs cancelados tardíamente · {periodo} · …{rfcCorto}";
            var descripcion = string.Create(CultureInfo.InvariantCulture,
                $"{grupo.Count()} cancelaciones con fecha tardía en el SAT; lo descargado en ese periodo tardó en estar disponible. Revisa si ya se tiene lo más reciente del SAT.");
            // Issued CFDIs rate Media, received ones Baja.
            detectados.Add(new PendienteDetectado(TipoPendiente.CancelacionTardia, titulo, descripcion, Empresa.LadoToString(grupo.Key.Lado) == Empresa.LadoEmitido ? SeveridadPendiente.Media : SeveridadPendiente.Baja, enlace));
        }

        return detectados;
    }

    private static string Enlace(int empresaId, int anio, int mes, string rfcContraparte)
    {
        var desde = new DateTime(anio, mes, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // DaysInMonth gives the real month end, so 2024-02 yields 2024-02-29.
        var hasta = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"/Cfdis?Filtrado=true&EmpresaIds={empresaId}&Desde={desde}&Hasta={hasta}&Estatus={EstatusCfdiFiltro.Cancelados}&RfcContraparte={Uri.EscapeDataString(rfcContraparte)}";
    }
}
