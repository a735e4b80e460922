using DescargaXML.Core.Datos;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Ejecuta un intento del portal del SAT registrado en la base de datos, con los documentos del portal disponibles.
/// </summary>
public sealed class IntentoPortalSatJob
{
    private readonly AppDbContext _db;
    private readonly IEnumerable<IDocumentoPortalSat> _documentos;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Receives every registered IDocumentoPortalSat implementation, along with the context and the
    /// attempt service used to run an attempt by id.
    /// </summary>
    public IntentoPortalSatJob(AppDbContext db, IEnumerable<IDocumentoPortalSat> documentos, ServicioIntentosPortalSat intentos)
    {
        _db = db; _documentos = documentos; _intentos = intentos;
    }

    /// <summary>
    /// Corre el intento con el documento del portal de su tipo. Un intento que ya no existe no hace nada; uno
    /// cuyo tipo no tiene quién lo descargue se marca fallido.
    /// </summary>
    [Queue(ServicioIntentosPortalSat.Cola)]
    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(int intentoId, CancellationToken ct)
    {
        var tipo = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.Id == intentoId)
            .Select(i => (Dominio.TipoDocumentoPortalSat?)i.TipoDocumento)
            .FirstOrDefaultAsync(ct);
        if (tipo is null) return;

        var documento = _documentos.FirstOrDefault(d => d.Tipo == tipo);
        if (documento is null)
        {
            await _intentos.MarcarFallidoInesperadoAsync(intentoId,
                new InvalidOperationException($"No hay descarga registrada para {tipo}."), ct);
            return;
        }
        await documento.EjecutarIntentoAsync(intentoId, ct);
    }
}
