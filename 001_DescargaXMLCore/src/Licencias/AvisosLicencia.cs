/*
 * Sends licence notices by email to administrators, and keeps a comma-separated record of the
 * notice codes already sent for the current expiry on the installation licence row with Id 1.
 * RevisarAsync clears that record when the expiry changes and works out which eligible codes are
 * new. It then checks that mail is configured and that some active administrator has an address,
 * sends one notice and marks codes as sent. Each early stop after new codes are found, and the
 * final success, is written to the event log as a licence event.
 */
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Decide y envía por correo los avisos de licencia a los administradores activos con correo.
///
/// Los avisos aplicables dependen del estado (<see cref="ReglaAvisosLicencia"/>); cada uno se
/// envía una sola vez por vencimiento.
/// </summary>
public sealed class AvisosLicencia
{
    private readonly AppDbContext _db;
    private readonly ServicioConfiguracionCorreo _config;
    private readonly IEnviadorCorreo _enviador;
    private readonly TimeProvider _reloj;

    public AvisosLicencia(AppDbContext db, ServicioConfiguracionCorreo config, IEnviadorCorreo enviador, TimeProvider reloj)
    {
        _db = db;
        _config = config;
        _enviador = enviador;
        _reloj = reloj;
    }

    /// <summary>
    /// Does nothing without licence data or without the row. Codes are only marked as sent after
    /// the loop has sent to every recipient without an exception, so any earlier exit leaves them
    /// pending for the next call.
    /// </summary>
    public async Task RevisarAsync(EstadoLicenciaActual estado, CancellationToken ct)
    {
        if (estado.Datos is null) return;

        var fila = await _db.LicenciasInstalacion.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (fila is null) return;

        // La bitácora vive en la fila de la licencia: al cambiar el vencimiento
        // los avisos vuelven a empezar.
        var vencimiento = estado.Datos.VenceEl.UtcDateTime;
        // Saved at once, so the cleared record stays in the database even if a later step returns
        // early.
        if (fila.VencimientoAvisado != vencimiento)
        {
            fila.VencimientoAvisado = vencimiento;
            fila.AvisosEnviados = null;
            await _db.SaveChangesAsync(ct);
        }

        var ahora = _reloj.GetUtcNow();
        // RemoveEmptyEntries turns a null or empty column into an empty set, and turns "a,,b" into
        // {a, b}.
        var enviados = (fila.AvisosEnviados ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet();
        var elegibles = ReglaAvisosLicencia.Elegibles(estado, ahora);
        var nuevos = elegibles.Where(c => !enviados.Contains(c)).ToList();
        if (nuevos.Count == 0) return;

        var datos = await _config.DatosListosAsync(ct);
        if (datos is null)
        {
            // No se anota en la bitácora como enviado: cuando se configure el correo buscará
            // de nuevo el aviso.
            var motivo = await _config.MotivoNoListoAsync(ct);
            await AnotarAsync(false, "Aviso de licencia sin enviar: " + (motivo ?? "correo sin configurar."), ahora.UtcDateTime, ct);
            return;
        }

        var admins = await _db.Usuarios
            .AsNoTracking()
            .Where(u => u.Activo && u.Rol == RolUsuario.Administrador && u.Correo != null && u.Correo != "")
            .OrderBy(u => u.Id)
            .ToListAsync(ct);
        var destinatarios = admins.Select(u => (u.Correo!, u.NombreParaMostrar)).ToList();
        if (destinatarios.Count == 0)
        {
            await AnotarAsync(false, "Aviso de licencia sin enviar: ningún administrador activo tiene correo.", ahora.UtcDateTime, ct);
            return;
        }

        // Only the first new code is mailed per call, yet after sending every eligible code is
        // marked. With new codes [a, b], only a is sent and b is recorded as sent too.
        var clave = nuevos[0];
        try
        {
            foreach (var (para, nombre) in destinatarios)
                await _enviador.EnviarAsync(
                    datos,
                    PlantillaAvisoLicencia.Mensaje(clave, estado, para, nombre, datos.UrlPublica, ahora.UtcDateTime),
                    ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and propagates. Other failures are logged, with
            // ErrorCorreo keeping its own message, and nothing is marked as sent.
            var motivo = ex is ErrorCorreo ? ex.Message : "No se pudo enviar el aviso de licencia: " + ex.Message;
            await AnotarAsync(false, motivo, ahora.UtcDateTime, ct);
            return; // sigue pendiente: la siguiente revisión lo reintentará
        }

        enviados.UnionWith(elegibles);
        // The codes are written sorted, so {b, a} is stored as "a,b".
        fila.AvisosEnviados = string.Join(',', enviados.OrderBy(x => x));
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora.UtcDateTime,
            Tipo = TipoEvento.Licencia,
            Exito = true,
            Mensaje = $"Aviso de licencia ({clave}) enviado a {destinatarios.Count} administrador(es).",
        });
        await _db.SaveChangesAsync(ct);
    }

    private async Task AnotarAsync(bool exito, string mensaje, DateTime ahora, CancellationToken ct)
    {
        // Messages longer than 1000 characters are cut to their first 1000, and the entry is saved
        // immediately.
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora,
            Tipo = TipoEvento.Licencia,
            Exito = exito,
            Mensaje = mensaje.Length > 1000 ? mensaje[..1000] : mensaje,
        });
        await _db.SaveChangesAsync(ct);
    }
}
