using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Respaldo que pone en el ADD el estatus de los XML ya cargados cuyo estatus falta
/// o no refleja aún la cancelación. Cada corrida revisa un lote acotado de comprobantes,
/// primero los nunca revisados y luego los revisados hace más tiempo; un comprobante
/// fallido no estorba a los demás del lote.
/// </summary>
public sealed class SincronizacionEstatusAddJob
{
    /// <summary>
    /// Comprobantes por corrida.
    /// </summary>
    public const int TamanoLotePorDefecto = 500;

    private readonly AppDbContext _db;
    private readonly SincronizadorEstatusAdd _sincronizador;
    private readonly int _tamanoLote;

    /// <summary>
    /// tamanoLote caps how many items one run takes; with zero, the run does nothing.
    /// </summary>
    public SincronizacionEstatusAddJob(AppDbContext db, SincronizadorEstatusAdd sincronizador,
        int tamanoLote = TamanoLotePorDefecto)
    {
        _db = db;
        _sincronizador = sincronizador;
        _tamanoLote = tamanoLote;
    }

    // Una sola corrida a la vez en todo el servidor.
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // Only items already loaded to DALRIREN qualify: those with no ADD status, and cancelled ones
        // whose stored ADD status is not exactly "Cancelado".
        var comprobantes = await _db.Cfdis
            .Where(c => c.Estado == EstadoCfdi.CargadoDalriren
                && (c.EstatusAdd == null || (c.EsCancelado && c.EstatusAdd != "Cancelado")))
            // Los ya revisados pasan al final: un comprobante roto no se elige siempre
            // de primero ni deja a los demás sin sincronizar.
            .OrderBy(c => c.EstatusAddRevisadoUtc).ThenBy(c => c.Id)
            .Select(c => c.Id)
            .Take(_tamanoLote)
            .ToListAsync(ct);

        // Only ids are read, and each item is reloaded inside SincronizarAsync. That call stamps
        // EstatusAddRevisadoUtc on every item it handles, so the next run sorts them behind the
        // ones not yet reached.
        foreach (var id in comprobantes)
        {
            // Cada comprobante va aislado: el sincronizador atrapa sus fallas y las deja anotadas.
            await _sincronizador.SincronizarAsync(id, null, ct);
        }
    }
}
