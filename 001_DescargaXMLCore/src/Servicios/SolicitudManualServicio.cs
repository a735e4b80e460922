/*
 * Turns one manual request for a period into two independent requests, Emitidas then Recibidas,
 * sent through either the CFDI requester or the Retenciones requester. Each request produces one
 * notice, and the notices are joined into the single string that is returned. Each type runs in
 * its own try block, so a failure on Emitidas still lets Recibidas be requested. Cancellation is
 * not caught, so it ends the whole call. On the Retenciones path, a completed batch is followed by
 * a count of the retentions stored for it.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Retenciones;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Orquesta la solicitud manual de un periodo. Decide la MODALIDAD (CFDI / Retenciones) y,
/// en cada una, solicita Emitidas y Recibidas como lotes independientes, reuniendo un aviso
/// por tipo.
/// </summary>
public sealed class SolicitudManualServicio
{
    private readonly AppDbContext _db;
    private readonly SolicitanteDescarga _solicitante;
    private readonly SolicitanteRetenciones _solicitanteRetenciones;

    public SolicitudManualServicio(AppDbContext db, SolicitanteDescarga solicitante,
        SolicitanteRetenciones solicitanteRetenciones)
    {
        _db = db;
        _solicitante = solicitante;
        _solicitanteRetenciones = solicitanteRetenciones;
    }

    /// <summary>
    /// Ejecuta la solicitud de período. <paramref name="modalidad"/> solo aplica a CFDI (Normal o Folio);
    /// Retenciones la ignora. Devuelve el aviso final a mostrar. Si una solicitud lanza, se construye
    /// el aviso de fallo y se SIGUE con el siguiente tipo.
    /// </summary>
    public Task<string> SolicitarAsync(int empresaId, DateTime desde, DateTime hasta,
        ServicioSolicitudManual servicio, ModalidadSolicitud modalidad, CancellationToken ct)
        => servicio == ServicioSolicitudManual.Retenciones
            ? SolicitarRetencionesAsync(empresaId, desde, hasta, ct)
            : SolicitarCfdiAsync(empresaId, desde, hasta, modalidad, ct);

    /// <summary>
    /// The modality reaches SolicitanteDescarga, and origin keeps its Manual default there. A batch
    /// completed because the SAT had no data falls to the default arm, giving for example
    /// "Emitidas: estado del lote Completado."
    /// </summary>
    private async Task<string> SolicitarCfdiAsync(int empresaId, DateTime desde, DateTime hasta,
        ModalidadSolicitud modalidad, CancellationToken ct)
    {
        var avisos = new List<string>();
        foreach (var tipo in new[] { TipoSolicitud.Emitidas, TipoSolicitud.Recibidas })
        {
            try
            {
                // Cada estado del lote deja su texto en el aviso.
                var lote = await _solicitante.SolicitarAsync(empresaId, desde, hasta, tipo, ct, modalidad: modalidad);
                avisos.Add(lote.Estado switch
                {
                    EstadoLote.Solicitado => $"{tipo}: solicitud enviada correctamente.",
                    EstadoLote.Pendiente => $"{tipo}: cuota excedida, quedó pendiente para reintentar más tarde.",
                    EstadoLote.Error => $"{tipo}: la solicitud falló ({lote.UltimoError}).",
                    _ => $"{tipo}: estado del lote {lote.Estado}."
                });
            }
            catch (Exception fallo) when (fallo is not OperationCanceledException)
            {
                // Catches errors that SolicitanteDescarga throws, such as a missing company, which
                // it raises before creating any batch. In that case both types end up with a
                // failure notice.
                avisos.Add($"{tipo}: la solicitud falló ({fallo.Message}).");
            }
        }
        // Both types always add exactly one notice, so the result has two parts separated by one
        // space.
        return string.Join(" ", avisos);
    }

    private async Task<string> SolicitarRetencionesAsync(int empresaId, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        var avisos = new List<string>();
        foreach (var tipo in new[] { TipoSolicitud.Emitidas, TipoSolicitud.Recibidas })
        {
            string etiqueta = tipo == TipoSolicitud.Emitidas ? "Retenciones emitidas" : "Retenciones recibidas";
            try
            {
                // Retenciones always asks for Vigente comprobantes with Manual origin; the
                // modality argument is not used on this path.
                var lote = await _solicitanteRetenciones.SolicitarAsync(
                    empresaId, desde, hasta, tipo, EstadoComprobante.Vigente, OrigenLote.Manual, ct);
                // Only a completed batch can have downloaded retentions to count. Any other state
                // gets a status text and skips the count.
                if (lote.Estado != EstadoLote.Completado)
                {
                    avisos.Add(lote.Estado switch
                    {
                        EstadoLote.Solicitado => etiqueta + ": solicitud enviada correctamente.",
                        EstadoLote.Pendiente => etiqueta + ": cuota excedida, quedó pendiente para reintentar más tarde.",
                        EstadoLote.Error => etiqueta + ": la solicitud falló (" + lote.UltimoError + ").",
                        _ => $"{etiqueta}: estado del lote {lote.Estado}."
                    });
                    continue;
                }
                // Counts the rows linked to this batch; zero gives the "sin retenciones" text.
                var descargadas = await _db.Retenciones.CountAsync(r => r.LoteRetencionesId == lote.Id, ct);
                avisos.Add(descargadas == 0
                    ? etiqueta + ": sin retenciones en el periodo."
                    : $"{etiqueta}: {descargadas} retenciones descargadas.");
            }
            catch (Exception fallo) when (fallo is not OperationCanceledException)
            {
                avisos.Add(etiqueta + ": la solicitud falló (" + fallo.Message + ").");
            }
        }
        return string.Join(" ", avisos);
    }
}
