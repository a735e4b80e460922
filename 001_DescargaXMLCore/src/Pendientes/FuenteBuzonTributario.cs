using System.Globalization;
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Fuente "Buzón Tributario": pendientes que se detectan a partir de la bandeja del SAT.
///
///  • Una notificación por abrir deja un pendiente que vence tres días hábiles después de
///    la fecha del aviso (o del día en que se vio por última vez, si no hay aviso).
///  • Un acto del buzón marcado con <see cref="NotificacionBuzon.GeneraPendiente"/> en los
///    últimos 6 meses sale aquí para revisarse.
///  • Una solicitud de cancelación recibida (<see cref="SolicitudCancelacionBuzon"/>) deja un
///    pendiente hasta que el CFDI descargado figura como cancelado.
///  • Un comunicado que genera pendiente y no trata de una cancelación sale aquí.
///  • Si el último intento de consulta del buzón pidió firmar algo, se avisa.
/// </summary>
public sealed class FuenteBuzonTributario : IFuentePendientes
{
    private readonly AppDbContext _db;

    public FuenteBuzonTributario(AppDbContext db)
    {
        _db = db;
    }

    public FuentePendientes Fuente => FuentePendientes.BuzonTributario;

    private static readonly CultureInfo Mexico = CultureInfo.GetCultureInfo("es-MX");

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        var lista = new List<PendienteDetectado>();
        // AddMonths clamps to the end of the month, so day 31 maps to the last day of a shorter
        // month six months earlier.
        var ventana6Meses = hoyMexico.AddMonths(-6);

        // Notificaciones por abrir: vencen tres días hábiles después del aviso; sin fecha de
        // aviso se cuenta desde el día en que se vieron por última vez.
        var porAbrir = await _db.NotificacionesPorAbrirBuzon.AsNoTracking()
            .Where(n => n.EmpresaId == empresa.Id)
            .ToListAsync(ct);

        foreach (var notif in porAbrir)
        {
            // Every notice with a null or empty folio gets the same id, "sin-folio".
            var idPend = string.IsNullOrEmpty(notif.Folio) ? "sin-folio" : notif.Folio;

            // The aviso date takes precedence. The last-seen timestamp is only the fallback.
            var baseFecha = notif.FechaAviso ?? VentanaPendientes.FechaMexico(notif.VistaUltimaVezUtc);
            var vence = DiasHabiles.Sumar(baseFecha, 3);

            lista.Add(new PendienteDetectado(
                TipoPendiente.NotificacionPorAbrir,
                idPend,
                null,
                null,
                SeveridadPendiente.Alta,
                $"Notificación por abrir en el Buzón Tributario: {notif.Acto}.",
                $"/BuzonTributario?empresaId={empresa.Id}",
                vence));
        }

        // Actos del Buzón Tributario de los últimos 6 meses que generan pendiente.
        var libros = await _db.NotificacionesBuzon.AsNoTracking()
            .Where(n => n.EmpresaId == empresa.Id
                        && n.GeneraPendiente
                        && n.FechaNotificacion >= ventana6Meses)
            .ToListAsync(ct);

        foreach (var libro in libros)
        {
            var detalle = $"Revisa el acto del Buzón Tributario: {libro.Acto}";
            if (libro.FechaSurteEfectos.HasValue)
                detalle += $", surtió efectos el {libro.FechaSurteEfectos.Value:dd/MM/yyyy}.";
            else
                detalle += ".";

            // Unlike unopened notices, these items carry no due date.
            lista.Add(new PendienteDetectado(
                TipoPendiente.NotificacionRecibida,
                libro.Folio,
                null,
                null,
                SeveridadPendiente.Alta,
                detalle,
                $"/BuzonTributario?empresaId={empresa.Id}"));
        }

        // Solicitudes de cancelación recibidas en los últimos 6 meses cuyo CFDI todavía no
        // figura como cancelado entre los descargados.
        var solicitudes = await _db.SolicitudesCancelacionBuzon.AsNoTracking()
            .Where(s => s.EmpresaId == empresa.Id && s.FechaSolicitud >= ventana6Meses.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
            .ToListAsync(ct);

        // El UUID se busca en mayúsculas y en minúsculas, tal como pudo haberse guardado.
        var uuidsSolicitados = solicitudes.Select(s => s.Uuid.ToUpperInvariant()).Distinct()
            .SelectMany(u => (IEnumerable<string>)[u, u.ToLowerInvariant()]).ToList();
        // Both spellings are sent so the database match works whichever case the UUID was stored
        // in. An empty list skips the query entirely.
        List<(string Uuid, bool EsCancelado)> pares = uuidsSolicitados.Count == 0
            ? []
            : (await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresa.Id && uuidsSolicitados.Contains(c.Uuid))
                .Select(c => new { c.Uuid, c.EsCancelado })
                .ToListAsync(ct))
                .Select(c => (c.Uuid, c.EsCancelado))
                .ToList();
        // Keyed by the upper-case UUID, so both spellings of one CFDI collapse into one entry. If
        // both are stored, the first row returned decides EsCancelado.
        var yaCancelado = pares
            .GroupBy(c => c.Uuid.ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First().EsCancelado);

        // Each request adds its own item, so several requests for one UUID produce several items.
        foreach (var s in solicitudes)
        {
            var uuid = s.Uuid.ToUpperInvariant();
            // Only a downloaded CFDI marked as cancelled removes the request. A UUID with no
            // downloaded CFDI still yields a pending item.
            if (yaCancelado.TryGetValue(uuid, out var ya) && ya) continue;

            lista.Add(new PendienteDetectado(
                TipoPendiente.SolicitudCancelacion,
                uuid,
                null,
                null,
                SeveridadPendiente.Alta,
                $"Solicitud de cancelación de un CFDI recibido (UUID {uuid}), responde antes del {s.Vencimiento:dd/MM/yyyy} aprox.",
                $"/BuzonTributario?empresaId={empresa.Id}",
                s.Vencimiento));
        }

        // Comunicados recientes que generan pendiente; los de cancelación ya se cubren arriba.
        var inicioVentana = ventana6Meses.ToDateTime(TimeOnly.MinValue);

        // Only the id and subject are read, because nothing else is needed to build the item.
        var comunicadosRecientes = await _db.ComunicadosBuzon.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && c.GeneraPendiente && c.Fecha >= inicioVentana)
            .Select(c => new { c.IdComunicado, c.Asunto })
            .ToListAsync(ct);

        // This filter runs in memory after the query, because EF Core cannot translate a call to
        // EsCancelacion into SQL.
        foreach (var c in comunicadosRecientes.Where(c => !LectorComunicadosSat.EsCancelacion(c.Asunto)))
        {
            lista.Add(new PendienteDetectado(
                TipoPendiente.ComunicadoBuzon,
                c.IdComunicado,
                null,
                null,
                SeveridadPendiente.Media,
                $"Comunicado del SAT en el Buzón Tributario: {c.Asunto.TrimEnd('.')}.",
                $"/BuzonTributario?empresaId={empresa.Id}#comunicados"));
        }

        // Si el último intento terminado de consultar el buzón en el portal pidió firmar algo,
        // se avisa con la sección que indicó el SAT.
        var intentoFirmar = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.EmpresaId == empresa.Id
                        && i.TipoDocumento == TipoDocumentoPortalSat.BuzonTributario
                        && (i.Estado == EstadoIntentoPortalSat.Exitoso || i.Estado == EstadoIntentoPortalSat.Fallido))
            .OrderByDescending(i => i.CreadoUtc)
            .ThenByDescending(i => i.Id)
            .FirstOrDefaultAsync(ct);

        const string prefijoFirmar = "El SAT pidió firmar en ";
        // Only the most recent finished attempt counts. If it failed, no warning is raised even
        // when an older attempt asked for a signature.
        if (intentoFirmar?.Estado == EstadoIntentoPortalSat.Exitoso
            && !string.IsNullOrEmpty(intentoFirmar.Mensaje)
            && intentoFirmar.Mensaje.StartsWith(prefijoFirmar))
        {
            var resto = intentoFirmar.Mensaje[prefijoFirmar.Length..];
            // The section name runs up to the first ';'. For example, "El SAT pidió firmar en X;
            // more" gives "X", and a message without ';' keeps the whole remainder.
            var ventana = resto.Contains(';') ? resto[..resto.IndexOf(';')] : resto;
            lista.Add(new PendienteDetectado(
                TipoPendiente.BuzonPidioFirmar,
                ventana.Trim(),
                null,
                null,
                SeveridadPendiente.Alta,
                $"El SAT pidió firmar en {ventana.Trim()} del Buzón Tributario. Revísalo en el portal.",
                $"/BuzonTributario?empresaId={empresa.Id}"));
        }

        return lista;
    }
}
