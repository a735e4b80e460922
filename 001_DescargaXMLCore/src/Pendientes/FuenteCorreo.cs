using DescargaXML.Core.Avisos;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

// La instalación no manda AVISOS si el correo no está configurado. Este pendiente
// es de la instalación, SIN empresa, y lo detecta lo que falta para enviar.
public sealed class FuenteCorreo : IFuenteInstalacion
{
    public const string Clave = "Correo";
    public const string Enlace = "/Configuracion/Correo";

    private readonly AppDbContext _db;
    public IReadOnlyCollection<(TipoPendiente Tipo, string Clave)> Claves { get; } =
        [(TipoPendiente.CorreoSinConfigurar, Clave)];

    public FuenteCorreo(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(DateOnly hoyMexico, CancellationToken ct)
    {
        // With no row with Id 1, an empty configuration is evaluated, so the check still runs on a
        // new installation.
        var configuracion = await _db.ConfiguracionesJob.AsNoTracking().FirstOrDefaultAsync(c => c.Id == 1, ct)
                            ?? new ConfiguracionJob { Id = 1 };

        var falta = ServicioConfiguracionCorreo.FaltaParaEnviar(configuracion);
        // Null means nothing is missing: no item, and the installation item is left without a
        // detection.
        if (falta == null) return [];

        var mensaje = "Los avisos por correo no se envían: " + falta
                    + " Configura el correo de avisos.";
        return [new PendienteInstalacionDetectado(
            TipoPendiente.CorreoSinConfigurar, Clave, SeveridadPendiente.Alta, mensaje, Enlace)];
    }
}
