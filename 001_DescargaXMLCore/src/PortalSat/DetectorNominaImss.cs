using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Nomina;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Sí-o-no sobre la nómina IMSS reciente de una empresa: busca recibos de
/// nómina emitidos por la propia empresa cuyo régimen no sea de asimilados.
/// </summary>
public interface IDetectorNominaImss
{
    /// <summary>
    /// Fecha de pago del último recibo no asimilado que quedó dentro de los
    /// sesenta días, o null cuando no queda ninguno.
    /// </summary>
    Task<DateOnly?> UltimoReciboNoAsimiladoAsync(int empresaId, DateOnly hoyMexico, CancellationToken ct);
}

/// <summary>Sin detección: nunca reporta un recibo.</summary>
public sealed class SinDeteccionNomina : IDetectorNominaImss
{
    public Task<DateOnly?> UltimoReciboNoAsimiladoAsync(int empresaId, DateOnly hoyMexico, CancellationToken ct)
        => Task.FromResult<DateOnly?>(null);
}

public sealed class DetectorNominaImss(AppDbContext db, IAlmacenArchivos almacen) : IDetectorNominaImss
{
    /// <summary>Ventana de pagos: lo que marca la obligación.</summary>
    public const int DiasVentana = 60;

    public async Task<DateOnly?> UltimoReciboNoAsimiladoAsync(
        int empresaId, DateOnly hoyMexico, CancellationToken ct)
    {
        var rfc = await db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId).Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct);
        // Unknown company or empty RFC leaves no issuer to match, so no receipt is reported.
        if (string.IsNullOrEmpty(rfc)) return null;

        // Both bounds fall at midnight: sixty days before today at 00:00, and today at 00:00.
        var desde = hoyMexico.AddDays(-DiasVentana).ToDateTime(TimeOnly.MinValue);
        var hasta = hoyMexico.ToDateTime(TimeOnly.MinValue);
        var recibos = await db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.TipoComprobante == "N"
                        && c.RfcEmisor == rfc && c.RutaArchivo != null)
            .PorPeriodoFlujo(desde, hasta)
            .PorEstatus(EstatusCfdiFiltro.Vigentes)
            .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
            .ToListAsync(ct);

        // Newest first, so the first non-assimilated receipt found carries the latest payment
        // date. Assimilated receipts and unreadable files are skipped, and the search continues.
        foreach (var recibo in recibos.OrderByDescending(c => c.FechaFlujo()))
        {
            var nomina = await LeerNominaAsync(recibo.RutaArchivo, ct);
            if (nomina is null) continue;
            if (CalculadoraNomina.GrupoRegimen(nomina.Empleado.TipoRegimen) != "Asimilados")
                return DateOnly.FromDateTime(recibo.FechaFlujo());
        }
        return null;
    }

    /// <summary>
    /// Lee el complemento de nómina del archivo guardado. Cuando no se puede
    /// leer o interpretar, null.
    /// </summary>
    private async Task<NominaCfdi?> LeerNominaAsync(string ruta, CancellationToken ct)
    {
        try
        {
            // Any read or parse failure returns null, so one bad file does not stop the search;
            // cancellation still propagates.
            var cfdi = CfdiCompletoParser.Parse(await almacen.LeerAsync(ruta, ct));
            return cfdi.Nomina;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
