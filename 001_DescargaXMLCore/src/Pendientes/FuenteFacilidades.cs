using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Obligaciones con facilidades cuyo tope se rebasó en el ejercicio. Se genera un pendiente por cada
/// obligación y ejercicio; el motivo se obtiene de <see cref="ServicioExclusiones"/>.
/// </summary>
public sealed class FuenteFacilidades : IFuentePendientes
{
    private readonly ServicioExclusiones _exclusiones;

    public FuenteFacilidades(ServicioExclusiones exclusiones)
    {
        _exclusiones = exclusiones;
    }

    public FuentePendientes Fuente => FuentePendientes.Facilidades;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Only obligations whose cap was exceeded come back. An empty result gives an empty list.
        var rebasos = await _exclusiones.RevisarTopesAsync(empresa.Id, ct);

        List<PendienteDetectado> pendientes = [];
        foreach (var exclusion in rebasos)
        {
            // Each reason is awaited in turn, one call per exceeded obligation.
            string motivo = await _exclusiones.MotivoTopeAsync(empresa, exclusion, ct);
            string url = $"/Empresas/Obligaciones?id={empresa.Id}&ejercicio={exclusion.Ejercicio}";
            // The reference joins year and obligation, so each pair keeps one stable item. The
            // month is null because the cap covers the whole year.
            pendientes.Add(new PendienteDetectado(
                TipoPendiente.TopeFacilidadRebasado,
                $"{exclusion.Ejercicio}-{exclusion.Obligacion}",
                exclusion.Ejercicio, null,
                SeveridadPendiente.Alta, motivo, url));
        }
        return pendientes;
    }
}
