using DescargaXML.Core.Correo;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Trabajo que manda por correo a cada usuario activo el resumen de lo que vence, una sola
/// vez al día por tipo de envío (queda anotado en <see cref="EnvioAviso"/>).
/// </summary>
public sealed class AvisosCorreoJob(
    AppDbContext db,
    ServicioConfiguracionCorreo config,
    IEnviadorCorreo enviador,
    TimeProvider reloj)
{
    public const string Cola = "avisos";

    /// <summary>Punto de entrada de Hangfire. Sin reintentos automáticos: lo que falla queda
    /// anotado y se vuelve a intentar en la siguiente corrida.</summary>
    [Queue(Cola)]
    [AutomaticRetry(Attempts = 0)]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public Task EjecutarAsync(CancellationToken ct) => EnviarATodosAsync(ct);

    /// <summary>Envía a todos los usuarios que tocan hoy. Devuelve el resumen del envío.</summary>
    public async Task<ResultadoAvisos> EnviarATodosAsync(CancellationToken ct)
    {
        DateTime ahora = reloj.GetUtcNow().UtcDateTime;
        // The day is Mexico's calendar date, not the UTC date. The business-day check and the
        // once-a-day guard both use it.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora));

        // On non-business days the job returns zeros and writes no log entry.
        if (!ReglaEnvioAvisos.EsDiaHabil(hoy))
            return new ResultadoAvisos(0, 0, 0);

        DatosCorreo? datos = await config.DatosListosAsync(ct);
        if (datos is null)
        {
            string motivo = await config.MotivoNoListoAsync(ct) ?? "Correo sin configurar.";
            await AnotarUnaVezAsync($"Avisos por correo sin enviar: {motivo}", ahora, ct);
            return new ResultadoAvisos(0, 0, 0, motivo);
        }

        // Users without an email are never considered. Ordering by Id keeps the send order the
        // same across runs.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Where(u => u.Activo && u.Correo != null && u.Correo != "")
            .OrderBy(u => u.Id)
            .Select(u => new { u.Id, u.FrecuenciaAvisos })
            .ToListAsync(ct);

        int enviados = 0, sinResponsabilidades = 0, errores = 0;
        var armador = new ArmadorResumenAvisos(db);

        foreach (var u in usuarios)
        {
            QueTocaHoy que = ReglaEnvioAvisos.Calcular(u.FrecuenciaAvisos, hoy);
            if (que == QueTocaHoy.Nada) continue;

            // SoloAltos is recorded under its own type, so it is guarded separately from
            // ResumenDiario.
            TipoEnvioAviso tipo = que == QueTocaHoy.SoloAltos
                ? TipoEnvioAviso.SoloAltos
                : TipoEnvioAviso.Resumen;

            // Only an Enviado row blocks a resend. Fallido and Omitido rows for today let the next
            // run try again, and RegistrarAsync overwrites that same row.
            if (await db.EnviosAviso.AnyAsync(e => e.UsuarioId == u.Id && e.Fecha == hoy && e.Tipo == tipo
                                                   && e.Estado == EstadoEnvioAviso.Enviado, ct))
                continue;

            EstadoEnvioAviso estado = await EnviarUnoAsync(armador, datos, u.Id, tipo, hoy, ahora, ct);
            switch (estado)
            {
                case EstadoEnvioAviso.Enviado: enviados++; break;
                case EstadoEnvioAviso.Omitido: sinResponsabilidades++; break;
                default: errores++; break;
            }
        }

        // A summary line is written on every business-day run. It is marked failed if even one
        // user failed.
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora,
            Tipo = TipoEvento.Avisos,
            Exito = errores == 0,
            Mensaje = $"Avisos por correo: {enviados} enviados, {sinResponsabilidades} sin pendientes, {errores} con error."
        });
        await db.SaveChangesAsync(ct);

        return new ResultadoAvisos(enviados, sinResponsabilidades, errores);
    }

    /// <summary>
    /// El botón «probar este correo»: manda el resumen al correo del usuario logueado, AHORA y
    /// las veces que haga falta, sin pasar por la guardia de una vez al día. Si no hay nada que
    /// avisar no envía nada. Devuelve null si salió bien, o el motivo si no.
    /// </summary>
    public async Task<string?> EnviarResumenAhoraAsync(int usuarioId, CancellationToken ct)
    {
        DateTime ahora = reloj.GetUtcNow().UtcDateTime;

        DatosCorreo? datos = await config.DatosListosAsync(ct);
        if (datos is null)
            return await config.MotivoNoListoAsync(ct) ?? "Correo sin configurar.";

        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora));

        ResumenAvisos? armado = null;
        try
        {
            armado = await new ArmadorResumenAvisos(db)
                .ArmarAsync(usuarioId, TipoEnvioAviso.Prueba, ahora, ct);

            if (armado is null)
            {
                // A null summary means either there is nothing to show or the user has no email.
                // This check picks the message.
                bool tieneCorreo = await db.Usuarios.AsNoTracking()
                    .AnyAsync(x => x.Id == usuarioId && x.Correo != null && x.Correo != "", ct);
                return tieneCorreo
                    ? "No hay pendientes que mostrar para tu usuario."
                    : "Captura tu correo en Mis datos para recibir el resumen.";
            }

            if (armado.Vacio)
                return "Hoy no tienes pendientes que avisar; no se envió nada.";

            await enviador.EnviarAsync(datos, MensajeResumen.Armar(armado, datos.UrlPublica), ct);
            await RegistrarAsync(usuarioId, hoy, TipoEnvioAviso.Prueba, EstadoEnvioAviso.Enviado,
                null, armado, ahora, ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            string msg = MensajeFallo(ex, datos);
            // This discards pending changes from the failed attempt before the Fallido row is
            // saved.
            db.ChangeTracker.Clear();
            await RegistrarAsync(usuarioId, hoy, TipoEnvioAviso.Prueba, EstadoEnvioAviso.Fallido,
                msg, armado, ahora, ct);
            return msg;
        }
    }

    /// <summary>El botón «mandar prueba»: aviso rápido de que el correo se configuró bien.</summary>
    public async Task<string?> EnviarPruebaAsync(int usuarioId, CancellationToken ct)
    {
        DateTime ahora = reloj.GetUtcNow().UtcDateTime;

        DatosCorreo? datos = await config.DatosListosAsync(ct);
        if (datos is null)
            return await config.MotivoNoListoAsync(ct) ?? "Correo sin configurar.";

        Usuario? u = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(x => x.Id == usuarioId, ct);
        if (u is null || string.IsNullOrWhiteSpace(u.Correo))
            return "Captura tu correo en Mis datos para recibir la prueba.";

        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora));
        try
        {
            ConfiguracionJob conf = await config.LeerAsync(ct);
            int usuariosTotales = await db.Usuarios.CountAsync(x => x.Activo, ct);
            int sinCorreo = await db.Usuarios.CountAsync(x => x.Activo && (x.Correo == null || x.Correo == ""), ct);

            await enviador.EnviarAsync(datos,
                PlantillaPruebaCorreo.Mensaje(datos, u.Correo, u.NombreParaMostrar, u.NombreParaMostrar, ahora, conf.HoraAvisos,
                    sinCorreo, usuariosTotales),
                ct);
            await RegistrarAsync(usuarioId, hoy, TipoEnvioAviso.Prueba, EstadoEnvioAviso.Enviado,
                null, null, ahora, ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            string msg = MensajeFallo(ex, datos);
            db.ChangeTracker.Clear();
            await RegistrarAsync(usuarioId, hoy, TipoEnvioAviso.Prueba, EstadoEnvioAviso.Fallido,
                msg, null, ahora, ct);
            return msg;
        }
    }

    /// <summary>
    /// Arma y manda uno. Cada usuario aparte: si a uno el SMTP lo rebota, a los demás no se les
    /// cae el envío, y el error queda guardado en su propia fila para poder reintentarlo.
    /// </summary>
    private async Task<EstadoEnvioAviso> EnviarUnoAsync(
        ArmadorResumenAvisos armador, DatosCorreo datos,
        int usuarioId, TipoEnvioAviso tipo, DateOnly hoy, DateTime ahora, CancellationToken ct)
    {
        ResumenAvisos? r = null;
        try
        {
            r = await armador.ArmarAsync(usuarioId, tipo, ahora, ct);

            // An empty or unbuildable summary is recorded as Omitido, so it counts as "no pending
            // items" and is not an error.
            if (r is null || r.Vacio)
            {
                await RegistrarAsync(usuarioId, hoy, tipo, EstadoEnvioAviso.Omitido, null, r, ahora, ct);
                return EstadoEnvioAviso.Omitido;
            }

            await enviador.EnviarAsync(datos, MensajeResumen.Armar(r, datos.UrlPublica), ct);

            // This change has no save of its own. It is written by the same SaveChangesAsync in
            // RegistrarAsync that marks the row Enviado.
            Usuario u = await db.Usuarios.FirstAsync(x => x.Id == usuarioId, ct);
            u.UltimoResumenUtc = ahora;

            await RegistrarAsync(usuarioId, hoy, tipo, EstadoEnvioAviso.Enviado, null, r, ahora, ct);
            return EstadoEnvioAviso.Enviado;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            string msg = MensajeFallo(ex, datos);
            // Clearing the tracker drops whatever the failed attempt left pending, such as the
            // UltimoResumenUtc change or a half-built EnvioAviso. Otherwise the failure-recording
            // save would try to write those same entities again and fail a second time. As a
            // result, a failed send never updates UltimoResumenUtc.
            db.ChangeTracker.Clear();
            try
            {
                await RegistrarAsync(usuarioId, hoy, tipo, EstadoEnvioAviso.Fallido, msg, r, ahora, ct);
            }
            catch (Exception ex2) when (ex2 is not OperationCanceledException)
            {
                // El error de datos no debe tumbar a los demás usuarios: esta toma no quedó
                // anotada (se reintenta en la próxima corrida) y la siguiente fila sigue limpia.
                db.ChangeTracker.Clear();
            }
            return EstadoEnvioAviso.Fallido;
        }
    }

    private static string MensajeFallo(Exception ex, DatosCorreo datos)
    {
        // ErrorCorreo messages are shown as they are; any other exception gets a generic prefix.
        string msg = ex is ErrorCorreo ? ex.Message : $"No se pudo armar o enviar el resumen: {ex.Message}";
        // The password is masked before truncation so that a cut at 1000 characters cannot leave
        // part of it behind. An empty password is skipped because Replace throws on an empty
        // search string.
        if (!string.IsNullOrEmpty(datos.Password))
            msg = msg.Replace(datos.Password, "•••", StringComparison.Ordinal);
        return TextoPendiente.Recortar(msg, 1000);
    }

    /// <summary>
    /// Escribe la fila del día para el usuario (una por usuario y tipo; las pruebas siempre van
    /// en una fila nueva), con el estado del envío y los conteos del resumen.
    /// </summary>
    private async Task RegistrarAsync(int usuarioId, DateOnly hoy, TipoEnvioAviso tipo,
        EstadoEnvioAviso estado, string? error, ResumenAvisos? r, DateTime ahora, CancellationToken ct)
    {
        EnvioAviso? envio = null;
        // Daily types reuse today's row, so there is at most one per user, date and type. Prueba
        // rows are always new, and the guard filters by type, so tests never stop the daily send.
        if (tipo != TipoEnvioAviso.Prueba)
        {
            envio = await db.EnviosAviso.FirstOrDefaultAsync(
                e => e.UsuarioId == usuarioId && e.Fecha == hoy && e.Tipo == tipo, ct);
        }

        if (envio is null)
        {
            envio = new EnvioAviso { UsuarioId = usuarioId, Fecha = hoy, Tipo = tipo };
            db.EnviosAviso.Add(envio);
        }

        envio.Estado = estado;
        envio.Error = error is null ? null : TextoPendiente.Recortar(error, 1000);
        envio.Vencidos = r?.Vencidos ?? 0;
        envio.VencenHoy = r?.VencenHoy ?? 0;
        envio.Proximos = r?.Proximos ?? 0;
        envio.Nuevos = r?.Nuevos ?? 0;
        envio.Equipo = r?.TotalEquipo ?? 0;
        envio.SinResponsable = r?.TotalSinResponsable ?? 0;
        // This is overwritten on every retry, so it holds the time of the last attempt.
        envio.CreadoUtc = ahora;

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Una anotación cada 20 h como mucho: si no, con el correo caído, el mismo error
    /// ensuciaría la bitácora en cada corrida.
    /// </summary>
    private async Task AnotarUnaVezAsync(string mensaje, DateTime ahora, CancellationToken ct)
    {
        // The window is 20 h rather than 24 to leave slack for drift. If yesterday's run logged at
        // 08:00 and today's runs at 07:58, today's message is still written. The match is on the
        // exact text, so a different reason is logged right away.
        DateTime desde = ahora.AddHours(-20);
        bool ya = await db.Logs.AnyAsync(
            l => l.Tipo == TipoEvento.Avisos && l.TimestampUtc >= desde && l.Mensaje == mensaje, ct);
        if (ya) return;
        db.Logs.Add(new LogEvento { TimestampUtc = ahora, Tipo = TipoEvento.Avisos, Exito = false, Mensaje = mensaje });
        await db.SaveChangesAsync(ct);
    }
}
