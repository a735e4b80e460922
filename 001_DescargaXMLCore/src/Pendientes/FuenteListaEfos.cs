using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// EFOS 69-B del SAT: la lista desactualizada no aparecía en ninguna sección.
///
/// Se apoya en el último intento exitoso, no en el más reciente: un día en que falle la red
/// no debe apagar una alerta que ya estaba encendida.
/// </summary>
public sealed class FuenteListaEfos : IFuenteInstalacion
{
    public const int DiasListaEfos = 60;

    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
        [(TipoPendiente.ErrorTecnico, "ListaEfos")];

    private readonly AppDbContext _db;

    public FuenteListaEfos(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(
        DateOnly hoyMexico, CancellationToken ct)
    {
        // Only the 50 newest attempts are read. If all 50 failed, no successful attempt is found
        // and the newest failure is reported instead.
        List<ActualizacionEfos> registros = await _db.ActualizacionesEfos
            .AsNoTracking()
            .OrderByDescending(a => a.FechaUtc)
            .Take(50)
            .ToListAsync(ct);

        ActualizacionEfos? exitosa = registros.FirstOrDefault(
            a => a.Estado == EstadoActualizacionEfos.Exitosa);

        string? motivo = null;

        if (exitosa?.InformacionAl is { } informacion)
        {
            // Calendar days between the list's own date and today. A difference of 61 raises the
            // alert; exactly 60 does not.
            int dias = hoyMexico.DayNumber - informacion.DayNumber;

            if (dias > DiasListaEfos)
                motivo = $"La lista 69-B del SAT tiene {dias} días sin actualizarse; revisa la dirección en Configuración";
        }
        else if (exitosa != null)
        {
            motivo = "La lista 69-B del SAT no trae su fecha de actualización; revisa la dirección en Configuración";
        }
        else if (registros.FirstOrDefault() is { Estado: EstadoActualizacionEfos.Fallida } nunca)
        {
            motivo = "No se pudo bajar la lista 69-B del SAT: "
                   + (string.IsNullOrWhiteSpace(nunca.Error) ? "error desconocido" : nunca.Error);
        }

        // The key must stay equal to the entry in Claves.
        return motivo == null
            ? []
            : [new PendienteInstalacionDetectado(
                TipoPendiente.ErrorTecnico, "ListaEfos", SeveridadPendiente.Media, motivo, "/Efos")];
    }
}
