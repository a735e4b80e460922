using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Lecturas con alcance por empresa sobre el Buzón Tributario: última consulta, notificaciones por abrir, lista de notificaciones
/// (por fecha del aviso), comunicados, solicitudes de cancelación (con el CFDI descargado que les corresponda) y la descarga de los PDF.
/// </summary>
public sealed class ConsultaBuzonTributario
{
    private readonly AppDbContext _db;
    private readonly DocumentosAlmacen _documentos;

    public ConsultaBuzonTributario(AppDbContext db, DocumentosAlmacen? documentos = null)
    {
        _db = db;
        // When no store is given, PdfAsync reads files through this fallback built from the same
        // context.
        _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    /// <summary>
    /// La última consulta registrada del Buzón Tributario de la empresa (o <c>null</c> si nunca se ha consultado), con su fecha,
    /// estado y mensaje. <see cref="UltimaRevisionBuzon.DesdeCfdi40"/> se marca cuando la consulta fue exitosa y el SAT pidió firmar.
    /// </summary>
    public async Task<UltimaRevisionBuzon?> UltimaRevisionAsync(int empresaId, CancellationToken ct)
    {
        // Ties on CreadoUtc are broken by the highest Id, so the same attempt is always picked as
        // the latest.
        var ultimo = await _db.IntentosPortalSat.AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.TipoDocumento == TipoDocumentoPortalSat.BuzonTributario)
            .OrderByDescending(x => x.CreadoUtc).ThenByDescending(x => x.Id)
            .Select(x => new { x.CreadoUtc, x.Estado, x.Mensaje })
            .FirstOrDefaultAsync(ct);
        if (ultimo is null)
        {
            return null;
        }

        // The flag depends on an exact, case-sensitive prefix of the stored message and only on
        // successful attempts, so rewording that message where it is written turns the flag off.
        var desdeCfdi40 = ultimo.Estado == EstadoIntentoPortalSat.Exitoso
                          && ultimo.Mensaje is not null
                          && ultimo.Mensaje.StartsWith("El SAT pidió firmar en ", StringComparison.Ordinal);
        return new UltimaRevisionBuzon(ultimo.CreadoUtc, ultimo.Estado, ultimo.Mensaje, desdeCfdi40);
    }

    /// <summary>Notificaciones <b>a la espera de abrirse en el portal del SAT</b> de la empresa, las vistas más recientemente primero.</summary>
    public async Task<IReadOnlyList<NotificacionPorAbrirBuzon>> PorAbrirAsync(int empresaId, CancellationToken ct) =>
        await _db.NotificacionesPorAbrirBuzon.AsNoTracking()
            .Where(n => n.EmpresaId == empresaId)
            .OrderByDescending(n => n.VistaUltimaVezUtc)
            .ToListAsync(ct);

    /// <summary>Notificaciones del Buzón Tributario de la empresa en un rango de fechas del aviso, las más recientes primero,
    /// indicando qué PDF (aviso, acto, acuse) están disponibles.</summary>
    public async Task<IReadOnlyList<NotificacionListada>> NotificadosAsync(int empresaId, DateOnly desde, DateOnly hasta, CancellationToken ct) =>
        await _db.NotificacionesBuzon.AsNoTracking()
            .Where(n => n.EmpresaId == empresaId && n.FechaNotificacion >= desde && n.FechaNotificacion <= hasta)
            .OrderByDescending(n => n.FechaNotificacion)
            .Select(n => new NotificacionListada(n.Id, n.Folio, n.Autoridad, n.Acto, n.FechaNotificacion, n.FechaSurteEfectos,
                n.ArchivoAvisoId != null, n.ArchivoActoId != null, n.ArchivoAcuseId != null))
            .ToListAsync(ct);

    /// <summary>Solicitudes de cancelación de CFDI de la empresa hechas a partir de <paramref name="desde"/>, las más recientes primero. Cada una trae, si existe entre los CFDI descargados de la empresa con el mismo UUID, su Id, si está cancelado y su fecha.</summary>
    public async Task<IReadOnlyList<SolicitudVista>> SolicitudesAsync(int empresaId, DateOnly desde, CancellationToken ct)
    {
        // Midnight at the start of the day desde; there is no upper bound.
        var inicio = desde.ToDateTime(TimeOnly.MinValue);
        // GroupJoin plus DefaultIfEmpty is a left join: a request with no matching CFDI still
        // appears with null fields, and one whose UUID matches several of the company's CFDIs
        // appears once per match. CFDIs of other companies never match.
        return await _db.SolicitudesCancelacionBuzon.AsNoTracking()
            .Where(s => s.EmpresaId == empresaId && s.FechaSolicitud >= inicio)
            .OrderByDescending(s => s.FechaSolicitud).ThenBy(s => s.Uuid)
            .GroupJoin(_db.Cfdis.AsNoTracking().Where(c => c.EmpresaId == empresaId),
                s => s.Uuid, c => c.Uuid,
                (s, cs) => new { s, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, c) => new SolicitudVista(x.s,
                c == null ? (int?)null : c.Id,
                c == null ? (bool?)null : c.EsCancelado,
                c == null ? (DateTime?)null : c.Fecha))
            .ToListAsync(ct);
    }

    /// <summary>Comunicados de la empresa del día <paramref name="desde"/> al <paramref name="hasta"/>, los más recientes primero.</summary>
    public async Task<IReadOnlyList<ComunicadoBuzon>> ComunicadosAsync(int empresaId, DateOnly desde, DateOnly hasta, CancellationToken ct)
    {
        var inicio = desde.ToDateTime(TimeOnly.MinValue);
        // The end is exclusive at the next midnight so the whole last day counts; for hasta on day
        // 15, fin is day 16 at 00:00, so a notice at 23:59 on day 15 is included.
        var fin = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return await _db.ComunicadosBuzon.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Fecha >= inicio && c.Fecha < fin)
            .OrderByDescending(c => c.Fecha).ThenBy(c => c.IdComunicado)
            .ToListAsync(ct);
    }

    /// <summary>La empresa dueña de una notificación (o <c>null</c> si no existe) — para autorizar la descarga de su PDF por empresa.</summary>
    public async Task<int?> EmpresaDeNotificacionAsync(int notificacionId, CancellationToken ct) =>
        await _db.NotificacionesBuzon.AsNoTracking().Where(n => n.Id == notificacionId)
            .Select(n => (int?)n.EmpresaId).FirstOrDefaultAsync(ct);

    /// <summary>El PDF (aviso electrónico, acto o acuse) de una notificación, según <paramref name="documento"/>, con su nombre de archivo y contenido.</summary>
    public async Task<DescargaPdf?> PdfAsync(int notificacionId, DocumentosBuzon documento, CancellationToken ct)
    {
        // Not filtered by company; ownership is checked through EmpresaDeNotificacionAsync.
        var consulta = _db.NotificacionesBuzon.AsNoTracking().Where(n => n.Id == notificacionId);
        // A value outside the three known documents gives null, and so no PDF.
        var datos = documento switch
        {
            DocumentosBuzon.Aviso => await consulta
                .Select(n => new { Rfc = n.Empresa.Rfc, n.Folio, Archivo = n.ArchivoAvisoId }).FirstOrDefaultAsync(ct),
            DocumentosBuzon.Acto => await consulta
                .Select(n => new { Rfc = n.Empresa.Rfc, n.Folio, Archivo = n.ArchivoActoId }).FirstOrDefaultAsync(ct),
            DocumentosBuzon.Acuse => await consulta
                .Select(n => new { Rfc = n.Empresa.Rfc, n.Folio, Archivo = n.ArchivoAcuseId }).FirstOrDefaultAsync(ct),
            _ => null
        };
        // Null both when the notification does not exist and when that PDF was never stored.
        if (datos is null || datos.Archivo is null)
        {
            return null;
        }

        // Only Aviso reaches the default here, since other values already returned.
        var etiqueta = documento switch { DocumentosBuzon.Acto => "Acto", DocumentosBuzon.Acuse => "Acuse", _ => "Aviso" };
        return new DescargaPdf($"Buzon_{datos.Rfc}_{datos.Folio}_{etiqueta}.pdf", await _documentos.LeerAsync(datos.Archivo, ct));
    }
}
