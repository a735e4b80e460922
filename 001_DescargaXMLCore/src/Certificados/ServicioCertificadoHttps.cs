/*
 * Serves the HTTPS settings screen: it reads the single configuration row (Id 1), works out which
 * of the three certificate modes can be chosen and why not, saves the domain and port, and queues
 * certificate requests for a separate task to carry out. Every write loads the tracked row through
 * CargarParaEscribirAsync, validates, then refuses if any earlier request is still unattended, and
 * only then saves. Queuing a request or saving data also moves ModificadoUtc forward, which makes
 * RevisionPendiente true until the task records a later review. A manual certificate is stored
 * only in the form returned by the secret protector.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Certificados;

/// <summary>
/// Lo que la pantalla de HTTPS le pregunta al Core: lee el estado y pone solicitudes; quien
/// actúa es la tarea de certificados.
/// </summary>
public sealed class ServicioCertificadoHttps
{
    /// <summary>
    /// Every refusal in this class is an InvalidOperationException carrying a text like these;
    /// MensajeEnCurso comes from ExigirSinSolicitudEnCursoAsync, and the other two are reasons
    /// returned by Modos.
    /// </summary>
    public const string MensajeEnCurso = "Ya hay una solicitud en curso. Espera a que la tarea de certificados la atienda.";
    public const string MensajeRevisionPendiente = "La tarea revisará este dominio en los próximos minutos.";
    public const string MensajeTsPlusNoAbre =
        "Control Agent no pudo abrir el certificado de TS Plus. Revisa que TS Plus lo haya generado " +
        "o usa la instalación manual.";

    /// <summary>
    /// Used tracked for writes and with AsNoTracking for the read-only queries.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Every timestamp goes through Ahora, so a fixed TimeProvider fixes all of them.
    /// </summary>
    private readonly TimeProvider _reloj;

    public ServicioCertificadoHttps(AppDbContext db, ISecretProtector protector, TimeProvider reloj)
    {
        _db = db;
        _protector = protector;
        _reloj = reloj;
    }

    /// <summary>Lo que la pantalla muestra; sin fila todavía, los valores de fábrica.</summary>
    public async Task<ConfiguracionHttps> LeerAsync(CancellationToken ct)
    {
        // The fallback object is not added to the context, so reading never creates the row; only
        // CargarParaEscribirAsync does that.
        return await _db.ConfiguracionesHttps.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == 1, ct) ?? new ConfiguracionHttps();
    }

    /// <summary>La solicitud más antigua sin atender, si hay alguna.</summary>
    public Task<SolicitudCertificado?> SolicitudEnCursoAsync(CancellationToken ct)
    {
        // Ordered by CreadaUtc, so when several rows are unattended the screen gets the one queued
        // first.
        return _db.SolicitudesCertificado.AsNoTracking()
            .Where(s => s.AtendidaUtc == null)
            .OrderBy(s => s.CreadaUtc)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Los datos cambiaron después de la última revisión de la tarea: hasta que los revise,
    /// la pantalla avisa.
    /// </summary>
    public static bool RevisionPendiente(ConfiguracionHttps c) =>
        c.UltimaRevisionUtc is { } ultima && ultima < c.ModificadoUtc;

    /// <summary>
    /// Works out each mode from the stored row and the given time, with a reason whenever it is
    /// unavailable. The checks run in order and the first one that applies wins: no domain, then a
    /// change the task has not reviewed yet, then the mode's own data. A row never reviewed
    /// (UltimaRevisionUtc null) is not pending; with a last review at 10:00 and a change at 10:05
    /// it is pending, and a review at 10:10 clears it.
    /// </summary>
    public static ModosCertificado Modos(ConfiguracionHttps c, DateTime ahoraUtc)
    {
        var sinDominio = new EstadoModo(false, "Primero guarda el dominio del servidor.");
        bool hayDominio = !string.IsNullOrWhiteSpace(c.Dominio);
        bool pendiente = hayDominio && RevisionPendiente(c);

        EstadoModo tsPlus;
        // TsPlusDetectado has three states: null means the task has reported nothing, false means
        // it found no valid certificate, true means it found one. A required password is checked
        // before the first two. A found certificate with no expiry recorded counts as available,
        // and one expiring exactly at ahoraUtc counts as expired.
        if (!hayDominio)
            tsPlus = sinDominio;
        else if (pendiente)
            tsPlus = new EstadoModo(false, MensajeRevisionPendiente);
        else if (c.TsPlusDetectado != true)
            // La contraseña se pidió y la de fábrica del agente no abrió el certificado: hay
            // certificado de TS Plus pero con otra contraseña; elegirlo sin ella fallaría al atender.
            tsPlus = c.TsPlusRequiereContrasena
                ? new EstadoModo(false, MensajeTsPlusNoAbre)
                : c.TsPlusDetectado is null
                    ? new EstadoModo(false, "Aún no hay datos de la tarea de certificados. Revisa que esté instalada (Instalar.exe, Reparar).")
                    : new EstadoModo(false, "La tarea no encontró en este servidor un certificado de TS Plus vigente para el dominio.");
        else if (c.TsPlusVenceUtc is { } vence && vence <= ahoraUtc)
            tsPlus = new EstadoModo(false, "El certificado de TS Plus ya venció.");
        else
            tsPlus = new EstadoModo(true, null);

        EstadoModo letsEncrypt;
        // Puerto80Libre null means there is no data from the task; false names the program stored
        // in Puerto80Ocupado, or a generic text when none was stored.
        if (!hayDominio)
            letsEncrypt = sinDominio;
        else if (pendiente)
            letsEncrypt = new EstadoModo(false, MensajeRevisionPendiente);
        else if (c.Puerto80Libre is null)
            letsEncrypt = new EstadoModo(false, "Aún no hay datos de la tarea de certificados. Revisa que esté instalada (Instalar.exe, Reparar).");
        else if (c.Puerto80Libre != true)
            letsEncrypt = new EstadoModo(false, $"El puerto 80 lo usa {c.Puerto80Ocupado ?? "otro programa"}.");
        else
            letsEncrypt = new EstadoModo(true, null);

        // Manual only needs a domain, and a pending review does not block it; the uploaded file is
        // checked against the domain in SolicitarManualAsync instead.
        var manual = hayDominio
            ? new EstadoModo(true, null)
            : sinDominio;
        return new ModosCertificado(tsPlus, letsEncrypt, manual);
    }

    /// <summary>Dominio y puerto, validados; no se guardan mientras haya una solicitud en curso.</summary>
    public async Task GuardarDatosAsync(string? dominio, int puerto, CancellationToken ct)
    {
        // The domain is validated before the database is touched; a non-null text from the rules
        // is the message thrown.
        string? errorDominio = ReglasCertificadoHttps.ErrorDominio(dominio);
        if (errorDominio != null)
            throw new InvalidOperationException(errorDominio);

        var config = await CargarParaEscribirAsync(ct);
        // The port is checked against the ports recorded in PuertosOcupados, so this step needs
        // the loaded row.
        var ocupados = ReglasCertificadoHttps.PuertosDe(config.PuertosOcupados);
        string? errorPuerto = ReglasCertificadoHttps.ErrorPuerto(puerto, ocupados);
        if (errorPuerto != null)
            throw new InvalidOperationException(errorPuerto);

        // Checked before the tracked row is modified, so a refusal throws before the new values
        // are set.
        await ExigirSinSolicitudEnCursoAsync(ct);

        // Stored in normalized form; moving ModificadoUtc forward marks the data as needing a new
        // review.
        config.Dominio = ReglasCertificadoHttps.NormalizarDominio(dominio);
        config.Puerto = puerto;
        config.ModificadoUtc = Ahora;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Usa el certificado de TS Plus que la tarea detectó.</summary>
    public async Task SolicitarTsPlusAsync(string usuario, CancellationToken ct)
    {
        var config = await CargarParaEscribirAsync(ct);
        // Availability is recomputed from the tracked row at this moment, so a screen showing
        // older data cannot queue a mode that is no longer available; Motivo is set on every
        // unavailable state.
        var estado = Modos(config, Ahora).TsPlus;
        if (!estado.Disponible)
            throw new InvalidOperationException(estado.Motivo!);

        await NuevaSolicitudAsync(config, TipoSolicitudCertificado.Aplicar, ModoCertificado.TsPlus,
            payloadCifrado: null, correo: null, usuario, ct);
    }

    public async Task SolicitarLetsEncryptAsync(string? correo, string usuario, CancellationToken ct)
    {
        var config = await CargarParaEscribirAsync(ct);
        // The mode check runs before the email check, so when port 80 is not free the email error
        // is never shown.
        if (!Modos(config, Ahora).LetsEncrypt.Disponible)
            throw new InvalidOperationException(Modos(config, Ahora).LetsEncrypt.Motivo!);

        string? errorCorreo = ReglasCertificadoHttps.ErrorCorreo(correo);
        if (errorCorreo != null)
            throw new InvalidOperationException(errorCorreo);

        // The trimmed email is kept on the row and copied into the request, and both are saved
        // together in NuevaSolicitudAsync.
        config.Correo = correo!.Trim();
        await NuevaSolicitudAsync(config, TipoSolicitudCertificado.Aplicar, ModoCertificado.LetsEncrypt,
            payloadCifrado: null, correo: config.Correo, usuario, ct);
    }

    public async Task SolicitarManualAsync(ArchivoCertificadoManual archivo, string usuario, CancellationToken ct)
    {
        var config = await CargarParaEscribirAsync(ct);
        if (!Modos(config, Ahora).Manual.Disponible)
            throw new InvalidOperationException(Modos(config, Ahora).Manual.Motivo!);

        // The file is checked against the saved domain; a payload comes back only when validation
        // passes.
        var (resultado, payload) = ValidadorCertificado.ValidarManual(archivo, config.Dominio, Ahora);
        if (!resultado.Valido || payload is null)
            throw new InvalidOperationException(resultado.Error ?? "El certificado no es válido.");

        // The serialized payload can hold a PFX password or a private key, so only the protector's
        // output is written to the request.
        await NuevaSolicitudAsync(config, TipoSolicitudCertificado.Aplicar, ModoCertificado.Manual,
            payloadCifrado: _protector.Protect(payload.Serializar()), correo: null, usuario, ct);
    }

    /// <summary>Pide quitar HTTPS; solo si está activo.</summary>
    public async Task SolicitarQuitarAsync(string usuario, CancellationToken ct)
    {
        var config = await CargarParaEscribirAsync(ct);
        // Removal depends only on Activo, not on the domain or a pending review; Modo stays null
        // for this type.
        if (!config.Activo)
            throw new InvalidOperationException("HTTPS no está activo; no hay nada que quitar.");

        await NuevaSolicitudAsync(config, TipoSolicitudCertificado.Quitar, modo: null,
            payloadCifrado: null, correo: null, usuario, ct);
    }

    private async Task<ConfiguracionHttps> CargarParaEscribirAsync(CancellationToken ct)
    {
        // Loaded tracked so callers can change it and SaveChangesAsync writes it back.
        var config = await _db.ConfiguracionesHttps.FirstOrDefaultAsync(c => c.Id == 1, ct);
        if (config != null)
            return config;

        // When the row is missing, row 1 is created here and inserted by the caller's next
        // SaveChangesAsync.
        config = new ConfiguracionHttps { Id = 1, ModificadoUtc = Ahora };
        _db.ConfiguracionesHttps.Add(config);
        return config;
    }

    private async Task NuevaSolicitudAsync(
        ConfiguracionHttps config,
        TipoSolicitudCertificado tipo,
        ModoCertificado? modo,
        string? payloadCifrado,
        string? correo,
        string usuario,
        CancellationToken ct)
    {
        // Checked on every request path; the new request and the change to ModificadoUtc go out in
        // one SaveChangesAsync.
        await ExigirSinSolicitudEnCursoAsync(ct);

        // Domain and port are copied from the row, so the request carries its own copy of them.
        _db.SolicitudesCertificado.Add(new SolicitudCertificado
        {
            Tipo = tipo,
            Modo = modo,
            Dominio = config.Dominio,
            Puerto = config.Puerto,
            Correo = correo,
            PayloadCifrado = payloadCifrado,
            SolicitadaPor = Recortar(usuario, 100),
            CreadaUtc = Ahora,
        });
        // Makes RevisionPendiente true until the task records a review later than this moment.
        config.ModificadoUtc = Ahora;
        await _db.SaveChangesAsync(ct);
    }

    private async Task ExigirSinSolicitudEnCursoAsync(CancellationToken ct)
    {
        // Any unattended request blocks, whatever its type or mode.
        if (await _db.SolicitudesCertificado.AnyAsync(s => s.AtendidaUtc == null, ct))
            throw new InvalidOperationException(MensajeEnCurso);
    }

    /// <summary>
    /// Each read queries the clock again, so CreadaUtc and ModificadoUtc set in the same call can
    /// differ slightly.
    /// </summary>
    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Keeps the first largo characters: a 130-character name keeps 100.
    /// </summary>
    private static string Recortar(string texto, int largo)
        => texto.Length <= largo ? texto : texto[..largo];
}
