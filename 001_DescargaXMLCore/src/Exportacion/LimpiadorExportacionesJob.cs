namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Borra los paquetes de exportación y las cargas manuales que ya pasaron su
/// vigencia.
/// </summary>
public sealed class LimpiadorExportacionesJob
{
    private readonly CarpetaExportaciones _carpeta;
    private readonly CargaManual.CarpetaCargas _cargas;

    /// <summary>Dependencias que Hangfire inyecta al reconstruir la tarea.</summary>
    public LimpiadorExportacionesJob(CarpetaExportaciones carpeta, CargaManual.CarpetaCargas cargas)
    {
        _carpeta = carpeta;
        _cargas = cargas;
    }

    /// <summary>Punto de entrada del job: purga lo vencido.</summary>
    public Task EjecutarAsync(CancellationToken ct)
    {
        // One timestamp serves both purges, so exports and manual uploads are judged against the
        // same instant, each with its own Vigencia.
        var ahora = DateTime.UtcNow;
        _carpeta.BorrarVencidos(ahora, CarpetaExportaciones.Vigencia);
        _cargas.BorrarVencidos(ahora, CargaManual.CarpetaCargas.Vigencia);
        return Task.CompletedTask;
    }
}
