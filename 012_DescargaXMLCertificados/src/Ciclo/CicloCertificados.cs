/*
 * Runs one pass of HTTPS maintenance for an IIS site, keeping the singleton HTTPS settings row,
 * the request queue and the event log in step with the server. EjecutarAsync loads or creates that
 * row, has Detectar refresh it, then either hands the oldest pending request to Atender (Quitar or
 * Aplicar) or, with no request and at least one binding, runs AlinearPuerto and Revisar. Every
 * change lands on tracked entities and is saved by one SaveChangesAsync at the end. The diagnostic
 * path reuses Detectar on an untracked row and saves nothing.
 */
using System.Globalization;
using System.Text.Json;

using DescargaXML.Certificados.Infraestructura;
using DescargaXML.Certificados.Logica;
using DescargaXML.Core.Certificados;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;

using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Certificados.Ciclo;

/// <summary>
/// Ciclo del binario: detecta lo que hay en el servidor, atiende lo que el panel pidió y
/// deja todo eso en la base para que el panel lo muestre.
///
/// Orden del ciclo:
///  1. Detecta: los enlaces HTTPS del sitio en IIS, el certificado de TS Plus que cubre el
///     dominio guardado, los puertos ocupados por otros y si el 80 está libre.
///  2. Atiende a lo sumo una solicitud de la cola (la más vieja).
///  3. Si no hubo solicitud y hay enlace HTTPS, alinea el puerto guardado con el enlace de
///     IIS y re-aplica el certificado si TS Plus o win-acme dejaron uno más nuevo.
/// </summary>
public sealed class CicloCertificados
{
    /// <summary>
    /// Default cut length for Recortar, used for the request message and the copy kept on the
    /// settings row. Log entries use 500 instead.
    /// </summary>
    private const int LongitudMensaje = 400;

    /// <summary>
    /// Entities from this context are changed in place. Registrar only adds log rows, so nothing
    /// reaches the database until the single save in EjecutarAsync.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ISistemaCertificados _sistema;
    private readonly ISecretProtector _protector;
    private readonly TimeProvider _reloj;
    private readonly OpcionesCiclo _opciones;
    private readonly Action<string> _informar;

    public CicloCertificados(AppDbContext db, ISistemaCertificados sistema, ISecretProtector protector,
        TimeProvider reloj, OpcionesCiclo opciones, Action<string> informar)
    {
        _db = db;
        _sistema = sistema;
        _protector = protector;
        _reloj = reloj;
        _opciones = opciones;
        _informar = informar;
    }

    /// <summary>
    /// Reads the clock on every access. EjecutarAsync captures it once so all timestamps in a run
    /// match, while Registrar takes a fresh value per log.
    /// </summary>
    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    public async Task EjecutarAsync(CancellationToken ct = default)
    {
        // Returns before any entity is created or tracked, so the diagnostic run cannot persist
        // anything.
        if (_opciones.SoloDiagnostico)
        {
            await DiagnosticarAsync(ct);
            return;
        }

        var ahora = Ahora;
        // The settings live in a single row with Id 1. If the row is missing, one is created and
        // added so the final save inserts it.
        var config = await _db.ConfiguracionesHttps.FirstOrDefaultAsync(c => c.Id == 1, ct);
        if (config is null)
        {
            config = new ConfiguracionHttps { Id = 1, ModificadoUtc = ahora };
            _db.ConfiguracionesHttps.Add(config);
        }
        config.UltimaRevisionUtc = ahora;

        // Bindings are read once for detection and the revision path. Quitar, Aplicar and Revisar
        // read them again right before changing IIS.
        var bindings = _sistema.BindingsHttps(_opciones.Sitio);
        Detectar(config, bindings, ahora);

        // Takes only the oldest unattended request by creation time. Any others wait for later
        // runs, one per run.
        var solicitud = await _db.SolicitudesCertificado
            .Where(s => s.AtendidaUtc == null)
            .OrderBy(s => s.CreadaUtc)
            .FirstOrDefaultAsync(ct);
        if (solicitud is not null)
        {
            _informar($"Atiendo la solicitud {solicitud.Id} ({solicitud.Tipo}).");
            Atender(solicitud, config, ahora);
        }
        else if (bindings.Count > 0)
        {
            // Only the first binding is considered for alignment and renewal, even if the site has
            // several.
            AlinearPuerto(config, bindings[0]);
            Revisar(config, bindings[0], ahora);
        }

        // Persists the settings row, the attended request and the new log rows together. An
        // exception thrown before this point, outside the caught paths, leaves the database
        // unchanged.
        await _db.SaveChangesAsync(ct);
        // A null or empty UltimoMensaje concatenates as empty, and TrimEnd drops the trailing
        // space, giving e.g. "Listo. HTTPS activo.".
        _informar(("Listo. HTTPS " + (config.Activo ? "activo" : "inactivo") + ". " + config.UltimoMensaje).TrimEnd());
    }

    /// <summary>
    /// Opción --diagnostico: detecta e imprime lo que encuentra, pero no atiende
    /// solicitudes, no toca IIS y no guarda nada. Sirve para verificar la detección
    /// de TS Plus y de puertos sin gastar un certificado nuevo.
    /// </summary>
    private async Task DiagnosticarAsync(CancellationToken ct)
    {
        var ahora = Ahora;
        _informar("Diagnóstico: detecto e imprimo; no atiendo solicitudes, no cambio HTTPS y no guardo nada en la base.");

        // AsNoTracking, plus a fallback object that is never added, means Detectar's writes stay
        // in memory only.
        var config = await _db.ConfiguracionesHttps.AsNoTracking().FirstOrDefaultAsync(c => c.Id == 1, ct)
                     ?? new ConfiguracionHttps { Id = 1, ModificadoUtc = ahora };
        var bindings = _sistema.BindingsHttps(_opciones.Sitio);
        Detectar(config, bindings, ahora);
        // Diagnostic reports a port mismatch instead of correcting it as AlinearPuerto does.
        InformarDesajustePuerto(config, bindings);

        var pendientes = await _db.SolicitudesCertificado.CountAsync(s => s.AtendidaUtc == null, ct);
        _informar($"Solicitudes pendientes (no atendidas en diagnóstico): {pendientes}.");
        _informar(("Estado: HTTPS " + (config.Activo ? "activo" : "inactivo") + ". " + config.UltimoMensaje).TrimEnd());
    }

    // ── Detección ────────────────────────────────────────────────────────────

    private void Detectar(ConfiguracionHttps config, IReadOnlyList<BindingHttps> bindings, DateTime ahora)
    {
        // Activo depends only on whether the site has any HTTPS binding. With none, mode,
        // thumbprint, issuer and expiry are cleared, but Dominio and Puerto are kept.
        config.Activo = bindings.Count > 0;
        if (!config.Activo)
        {
            config.Modo = null;
            config.HuellaAplicada = null;
            config.Emisor = null;
            config.VenceUtc = null;
        }
        _informar($"Binding HTTPS del sitio {_opciones.Sitio}: " +
                  (bindings.Count == 0
                      ? "ninguno."
                      : string.Join(", ", bindings.Select(b => $"{b.Dominio}:{b.Puerto}")) + "."));

        if (config.Dominio is null)
        {
            _informar("Sin dominio guardado: no se busca TS Plus.");
            // TsPlusDetectado takes three states: null when no lookup was done (no domain), false
            // when looked up without a usable file, and true when one was chosen.
            FijarTsPlus(config, null, null, null, null, null, false);
        }
        else
        {
            var leido   = _sistema.LeerTsPlus();
            var carpeta = leido.Carpeta;
            _informar(carpeta is null
                ? "TS Plus: no encuentro la carpeta TSplus\\UserDesktop\\files\\cert (ni en Program Files (x86) ni en Program Files)."
                : $"TS Plus: carpeta encontrada: {carpeta} ({leido.Archivos.Count} archivo(s) útiles o descartados).");

            // Selection runs against the stored domain, and each detail line is echoed indented
            // under the folder message.
            var resultado = SeleccionTsPlus.Elegir(leido.Archivos, config.Dominio, ahora);
            foreach (var linea in resultado.Detalle)
                _informar("  " + linea);

            var elegido = resultado.Elegido;
            // Chosen file: all TS Plus fields set and detected is true. Unreadable file: only the
            // file name is kept, with TsPlusRequiereContrasena true. Otherwise everything is
            // cleared.
            if (elegido is not null)
            {
                FijarTsPlus(config, elegido.Archivo, config.Dominio, elegido.Huella, elegido.VenceUtc, true, false);
            }
            else if (resultado.ArchivoNoAbre is { } archivo)
            {
                FijarTsPlus(config, archivo, null, null, null, false, true);
            }
            else
            {
                FijarTsPlus(config, null, null, null, null, false, false);
            }
        }

        // Own ports are the binding ports plus the configured HTTP port. Any other port that is
        // listening or used by a site counts as taken, and the stored list is capped at 500
        // characters.
        var ocupados = OcupadosAjenos(PuertosPropios(bindings));
        config.PuertosOcupados = PuertosComoTexto(ocupados, 500);
        DetectarPuerto80(config);
        _informar("Puertos ocupados por otros: " + (string.IsNullOrEmpty(config.PuertosOcupados) ? "ninguno" : config.PuertosOcupados) + ".");
    }

    /// <summary>
    /// Writes all six TS Plus fields together, so no value from a previous run survives a new
    /// outcome.
    /// </summary>
    private static void FijarTsPlus(ConfiguracionHttps config, string? archivo, string? dominio, string? huella,
        DateTime? vence, bool? detectado, bool noAbre)
    {
        config.TsPlusDetectado = detectado;
        config.TsPlusArchivo = archivo;
        config.TsPlusDominio = dominio;
        config.TsPlusHuella = huella;
        config.TsPlusVenceUtc = vence;
        config.TsPlusRequiereContrasena = noAbre;
    }

    // ── Solicitudes ──────────────────────────────────────────────────────────

    private void Atender(SolicitudCertificado solicitud, ConfiguracionHttps config, DateTime ahora)
    {
        // Set before trying, so the attempt time is recorded even when the request fails.
        config.UltimoIntentoUtc = ahora;
        ResultadoCertificado resultado;
        string mensaje;

        // Any exception becomes Fallido. MensajeDe keeps the text only for
        // InvalidOperationException and replaces anything else with a generic message.
        try
        {
            if (solicitud.Tipo == TipoSolicitudCertificado.Quitar)
            {
                mensaje = Quitar(config);
                resultado = ResultadoCertificado.Quitado;
            }
            else
            {
                mensaje = Aplicar(solicitud, config, ahora);
                resultado = ResultadoCertificado.Aplicado;
            }
        }
        catch (Exception ex)
        {
            resultado = ResultadoCertificado.Fallido;
            mensaje = MensajeDe(ex);
            _informar($"Falló la solicitud {solicitud.Id}: {ex.GetType().Name}.");
        }
        finally
        {
            // El material de la solicitud (certificado subido a mano, incluida su contraseña)
            // se borra al atenderla, sea cual sea el resultado.
            solicitud.PayloadCifrado = null;
        }

        // The request is marked attended whatever the result, so a failed request is not retried.
        // A new one must be queued.
        solicitud.AtendidaUtc = ahora;
        solicitud.Resultado = resultado;
        // The stored message is cut to 400 characters and copied to the settings row. The log
        // receives the uncut text, which Registrar cuts to 500.
        solicitud.Mensaje = Recortar(mensaje);
        config.UltimoResultado = resultado;
        config.UltimoMensaje = solicitud.Mensaje;
        Registrar(resultado != ResultadoCertificado.Fallido, mensaje);
    }

    private string Quitar(ConfiguracionHttps config)
    {
        // Every current binding is removed with its sslcert if one exists, then the firewall rule
        // by name. Certificates stay in the store, and Dominio and Puerto stay on the row.
        var bindings = _sistema.BindingsHttps(_opciones.Sitio);
        foreach (var b in bindings)
        {
            _sistema.QuitarBindingHttps(_opciones.Sitio, b);
            QuitarSslCertSiHay(HostPort(b.Dominio, b.Puerto));
        }
        _sistema.QuitarFirewall("Control Agent HTTPS");

        config.Activo = false;
        config.Modo = null;
        config.HuellaAplicada = null;
        config.Emisor = null;
        config.VenceUtc = null;
        // The message depends on whether any binding existed before removal.
        return bindings.Count == 0 ? "HTTPS ya estaba quitado." : "HTTPS quitado. El certificado queda en el almacén de Windows.";
    }

    private string Aplicar(SolicitudCertificado solicitud, ConfiguracionHttps config, DateTime ahora)
    {
        // The domain comes from the request, not from the settings row, and is required before
        // anything is touched.
        var dominio = solicitud.Dominio ?? throw new InvalidOperationException("La solicitud no trae dominio. Guárdalo y vuelve a aplicar.");
        var puerto  = solicitud.Puerto;

        var bindings = _sistema.BindingsHttps(_opciones.Sitio);
        var ocupados = OcupadosAjenos(PuertosPropios(bindings));
        // Own ports are excluded, so reapplying on the current port or moving between own ports
        // passes. ErrorPuerto yields a message to throw or null.
        if (ReglasCertificadoHttps.ErrorPuerto(puerto, ocupados) is { } errorPuerto)
            throw new InvalidOperationException(errorPuerto);

        // The certificate is obtained before IIS is changed, so a failure in any mode leaves the
        // existing binding untouched.
        var (huella, emisor, vence) = solicitud.Modo switch
        {
            ModoCertificado.TsPlus      => ImportarTsPlus(dominio, config, ahora),
            ModoCertificado.LetsEncrypt => EmitirLetsEncrypt(dominio, solicitud.Correo, ahora),
            ModoCertificado.Manual      => ImportarManual(solicitud, dominio, ahora),
            _                           => throw new InvalidOperationException("El modo del certificado no se reconoce."),
        };

        // Uses the bindings read at the start of Aplicar to decide what to add and what to remove.
        AplicarHttps(puerto, dominio, huella, bindings);
        LimpiarAlmacen(huella, dominio);

        // Reached only after every step succeeded. A throw earlier leaves these fields as they
        // were, and the issuer is capped at 300 characters.
        config.Activo = true;
        config.Puerto = puerto;
        config.Modo = solicitud.Modo;
        config.HuellaAplicada = huella;
        config.Emisor = Acotar(emisor, 300);
        config.VenceUtc = vence;
        return $"Certificado aplicado en el puerto {puerto}.";
    }

    /// <summary>TS Plus genera su certificado él solo: aquí solo se toma el que corresponde al dominio.</summary>
    private CertificadoAplicable ImportarTsPlus(string dominio, ConfiguracionHttps config, DateTime ahora)
    {
        // Selection runs again against the request's domain, which may differ from the stored one
        // that Detectar used.
        var resultado = SeleccionTsPlus.Elegir(_sistema.LeerTsPlus().Archivos, dominio, ahora);
        if (resultado.Elegido is { } ts)
        {
            // A missing password is passed as an empty string.
            var huella = ImportarSiFalta(dominio, ts.Datos, ts.Contrasena ?? "", ts.Huella);
            return new CertificadoAplicable(huella, ts.Emisor, ts.VenceUtc);
        }
        // Separates a file that could not be opened from having no suitable candidate at all, each
        // with its own message.
        if (resultado.ArchivoNoAbre is not null)
            throw new InvalidOperationException("Control Agent no pudo abrir el certificado de TS Plus. Revisa que TS Plus lo haya generado o usa la instalación manual.");
        throw new InvalidOperationException($"TS Plus no tiene un certificado vigente con llave privada que cubra {dominio}.");
    }

    private CertificadoAplicable EmitirLetsEncrypt(string dominio, string? correo, DateTime ahora)
    {
        // A foreign holder of port 80 is rejected first, then a blank email.
        if (QuienOcupaPuerto80() is { } ocupador)
            throw new InvalidOperationException(
                $"El puerto 80 lo usa {ocupador}. Let's Encrypt necesita el 80 libre o compartido con IIS.");
        if (string.IsNullOrWhiteSpace(correo))
            throw new InvalidOperationException("Falta el correo para los avisos de Let's Encrypt.");

        // Snapshot of thumbprints, compared case-insensitively, so the certificate win-acme adds
        // can be told apart afterwards.
        var antes = _sistema.CertificadosDelAlmacen(dominio).Select(c => c.Huella).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only the exit code is checked. Any non-zero value fails with the code in the message.
        var (codigo, _) = _sistema.EjecutarWinAcme(Rutas.ArgumentosLetsEncrypt(dominio, correo.Trim()));
        if (codigo != 0)
            throw new InvalidOperationException($"Let's Encrypt no emitió el certificado (win-acme terminó con código {codigo}). " +
                                                "Revisa que el dominio apunte a este servidor y que el puerto 80 llegue desde internet.");

        // Among certificates not in the snapshot, it keeps those with a private key, covering the
        // domain and valid now, and takes the one that expires latest.
        var nuevo = _sistema.CertificadosDelAlmacen(dominio)
            .Where(c => !antes.Contains(c.Huella) && c.TienePrivada && c.CubreDominio && c.Vigente(ahora))
            .OrderByDescending(c => c.VenceUtc)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"win-acme terminó, pero no dejó un certificado nuevo para {dominio} en el almacén.");

        return new CertificadoAplicable(nuevo.Huella, nuevo.Emisor, nuevo.VenceUtc);
    }

    private CertificadoAplicable ImportarManual(SolicitudCertificado solicitud, string dominio, DateTime ahora)
    {
        // The payload is cleared in Atender's finally block, so each request can import its
        // uploaded certificate only once.
        if (solicitud.PayloadCifrado is null)
            throw new InvalidOperationException("La solicitud no trae el certificado. Vuelve a subirlo.");

        PayloadCertificadoManual payload;
        try
        {
            // Decrypts, then deserializes. These three exception types become one readable
            // message, and any other propagates and ends as the generic message.
            payload = PayloadCertificadoManual.Deserializar(_protector.Unprotect(solicitud.PayloadCifrado));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException or InvalidOperationException)
        {
            throw new InvalidOperationException("El certificado guardado no se puede leer. Vuelve a subirlo.");
        }

        // The domain inside the payload must match the request's domain, ignoring case.
        if (!string.Equals(payload.Dominio, dominio, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El certificado guardado no corresponde al dominio de la solicitud.");

        // Preparar returns the PFX bytes, its password and the issuer and expiry. The import
        // returns the thumbprint that is then applied.
        var (pfx, contrasena, resultado) = CertificadoManual.Preparar(payload, ahora);
        var huella = _sistema.ImportarPfx(pfx, contrasena);
        return new CertificadoAplicable(huella, resultado.Emisor, resultado.VenceUtc);
    }

    /// <summary>
    /// Liga el puerto con el certificado:
    ///  - agrega el enlace HTTPS si no está;
    ///  - amarra el certificado al puerto (sslcert) y lo rehace si quedó con otra huella;
    ///  - quita los enlaces de otro puerto o dominio y su sslcert;
    ///  - abre el acceso en el firewall.
    /// Es idempotente: correrlo seguido (renovación, cambio de puerto) lo deja igual, sin
    /// duplicar nada.
    /// </summary>
    private void AplicarHttps(int puerto, string dominio, string huella, IReadOnlyList<BindingHttps> bindings)
    {
        // The host:port key used for sslcert, e.g. "ejemplo.com:8443".
        var hostPort = HostPort(dominio, puerto);

        // Port and domain are matched ignoring case, so an existing binding is not duplicated.
        if (!bindings.Any(b => b.Puerto == puerto && string.Equals(b.Dominio, dominio, StringComparison.OrdinalIgnoreCase)))
            _sistema.AgregarBindingHttps(_opciones.Sitio, puerto, dominio);

        // Rebinds only when the bound thumbprint differs. An old association is removed before the
        // new one is added.
        var huellaSslCert = _sistema.HuellaSslCert(hostPort);
        if (!string.Equals(huellaSslCert, huella, StringComparison.OrdinalIgnoreCase))
        {
            if (huellaSslCert is not null)
                _sistema.QuitarSslCert(hostPort);
            _sistema.AsociarSslCert(hostPort, huella);
        }

        // Every binding other than the target is removed. Its sslcert is kept when its key equals
        // the target key apart from case, since that association was just made.
        foreach (var viejo in bindings.Where(b => b.Puerto != puerto || !string.Equals(b.Dominio, dominio, StringComparison.OrdinalIgnoreCase)))
        {
            _sistema.QuitarBindingHttps(_opciones.Sitio, viejo);
            var host = HostPort(viejo.Dominio, viejo.Puerto);
            if (!string.Equals(host, hostPort, StringComparison.OrdinalIgnoreCase))
                QuitarSslCertSiHay(host);
        }

        // The rule is removed and added again, so the firewall opens only the new port.
        _sistema.QuitarFirewall("Control Agent HTTPS");
        _sistema.AbrirFirewall("Control Agent HTTPS", puerto);
    }

    /// <summary>Quita del almacén los certificados de Control Agent que no son el aplicado.</summary>
    private void LimpiarAlmacen(string huellaAplicada, string dominio)
    {
        // ToList materializes the list before removals. Only certificates flagged as Control
        // Agent's are removed, and the applied one is always kept.
        foreach (var c in _sistema.CertificadosDelAlmacen(dominio).ToList())
        {
            if (c.EsDeControlAgent && !string.Equals(c.Huella, huellaAplicada, StringComparison.OrdinalIgnoreCase))
                _sistema.QuitarDelAlmacen(c.Huella);
        }
    }

    /// <summary>
    /// Si el enlace HTTPS del dominio guardado quedó en otro puerto, el puerto guardado se
    /// alinea con lo que dice IIS.
    /// </summary>
    private void AlinearPuerto(ConfiguracionHttps config, BindingHttps binding)
    {
        // Acts only when the binding belongs to the stored domain. For example, stored 443 with
        // IIS on 8443 makes Puerto 8443, which is saved at the end of the run.
        if (config.Dominio is null || !string.Equals(binding.Dominio, config.Dominio, StringComparison.OrdinalIgnoreCase))
            return;
        if (binding.Puerto != config.Puerto)
        {
            var anterior = config.Puerto;
            config.Puerto = binding.Puerto;
            _informar($"El puerto guardado era {anterior}; el enlace de IIS está en {binding.Puerto}. Lo alineo.");
        }
    }

    /// <summary>Solo en el diagnóstico: informa si el puerto guardado no coincide con el enlace del dominio.</summary>
    private void InformarDesajustePuerto(ConfiguracionHttps config, IReadOnlyList<BindingHttps> bindings)
    {
        if (config.Dominio is null)
            return;
        // Checks only the first binding of the stored domain, then stops.
        foreach (var b in bindings.Where(b => string.Equals(b.Dominio, config.Dominio, StringComparison.OrdinalIgnoreCase)))
        {
            if (b.Puerto != config.Puerto)
                _informar($"El puerto guardado ({config.Puerto}) no coincide con el enlace ({b.Puerto}).");
            return;
        }
    }

    // ── Revisión automática ──────────────────────────────────────────────────

    /// <summary>
    /// Si el certificado cambió —TS Plus renovó el suyo, o win-acme dejó uno nuevo—, se vuelve
    /// a aplicar. Si falla, se registra y se reintenta en la siguiente corrida.
    /// </summary>
    private void Revisar(ConfiguracionHttps config, BindingHttps binding, DateTime ahora)
    {
        // Errors are caught here, so the run still saves and records the failure. HuellaAplicada
        // is unchanged, so the next run tries again.
        try
        {
            // Modes other than TsPlus and LetsEncrypt, including Manual and null, are never
            // renewed automatically.
            var actual =
                config.Modo switch
                {
                    ModoCertificado.TsPlus      => RevisarTsPlus(config, binding.Dominio, ahora),
                    ModoCertificado.LetsEncrypt => RevisarLetsEncrypt(config, binding.Dominio, ahora),
                    _                           => null,
                };
            if (actual is null)
                return;

            // Uses the binding's port and domain and a fresh binding list, then records the new
            // certificate on the row.
            AplicarHttps(binding.Puerto, binding.Dominio, actual.Huella, _sistema.BindingsHttps(_opciones.Sitio));
            LimpiarAlmacen(actual.Huella, binding.Dominio);

            config.HuellaAplicada = actual.Huella;
            config.Emisor = Acotar(actual.Emisor, 300);
            config.VenceUtc = actual.VenceUtc;
            config.UltimoResultado = ResultadoCertificado.Aplicado;
            config.UltimoMensaje = "Certificado renovado y aplicado de nuevo.";
            Registrar(true, config.UltimoMensaje);
            _informar(config.UltimoMensaje);
        }
        catch (Exception ex)
        {
            config.UltimoResultado = ResultadoCertificado.Fallido;
            config.UltimoMensaje = Recortar(MensajeDe(ex));
            Registrar(false, config.UltimoMensaje);
            _informar($"La revisión del certificado falló: {ex.GetType().Name}.");
        }
    }

    private CertificadoAplicable? RevisarTsPlus(ConfiguracionHttps config, string dominio, DateTime ahora)
    {
        var leido  = _sistema.LeerTsPlus();
        // Returns null when nothing is chosen or when the chosen thumbprint is the one already
        // applied.
        var actual = SeleccionTsPlus.Elegir(leido.Archivos, dominio, ahora).Elegido;
        if (actual is null || string.Equals(actual.Huella, config.HuellaAplicada, StringComparison.OrdinalIgnoreCase))
            return null;
        var huella = ImportarSiFalta(dominio, actual.Datos, actual.Contrasena ?? "", actual.Huella);
        return new CertificadoAplicable(huella, actual.Emisor, actual.VenceUtc);
    }

    private CertificadoAplicable? RevisarLetsEncrypt(ConfiguracionHttps config, string dominio, DateTime ahora)
    {
        // Takes the Control Agent certificate with the latest expiry that has a private key,
        // covers the domain and is valid now.
        var nuevo = _sistema.CertificadosDelAlmacen(dominio)
            .Where(c => c.EsDeControlAgent && c.TienePrivada && c.CubreDominio && c.Vigente(ahora))
            .OrderByDescending(c => c.VenceUtc)
            .FirstOrDefault();
        // It must also expire strictly later than the applied one. If either expiry is null, the
        // lifted <= is false, so that check does not block it.
        if (nuevo is null || string.Equals(nuevo.Huella, config.HuellaAplicada, StringComparison.OrdinalIgnoreCase)
            || nuevo.VenceUtc <= config.VenceUtc)
            return null;
        return new CertificadoAplicable(nuevo.Huella, nuevo.Emisor, nuevo.VenceUtc);
    }

    // ── Utilidades ───────────────────────────────────────────────────────────

    private sealed record CertificadoAplicable(string Huella, string Emisor, DateTime? VenceUtc);

    /// <summary>Si el certificado del detector ya está en el almacén, reutiliza su huella; si no, lo importa.</summary>
    private string ImportarSiFalta(string dominio, byte[] datos, string contrasena, string huella)
    {
        // Thumbprints are compared ignoring case. Reusing one already in the store avoids
        // importing the same certificate again.
        if (_sistema.CertificadosDelAlmacen(dominio).Any(c => string.Equals(c.Huella, huella, StringComparison.OrdinalIgnoreCase)))
            return huella;
        return _sistema.ImportarPfx(datos, contrasena);
    }

    /// <summary>
    /// The set collapses duplicates, for example when a binding uses the same port as PuertoHttp.
    /// </summary>
    private IReadOnlySet<int> PuertosPropios(IReadOnlyList<BindingHttps> bindings)
        => bindings.Select(b => b.Puerto).Append(_opciones.PuertoHttp).ToHashSet();

    private void DetectarPuerto80(ConfiguracionHttps config)
    {
        // The listener's process id decides the state. The holder's name is queried separately for
        // the message.
        var pid = _sistema.PidEscuchando(ConstantesCertificados.PuertoLetsEncrypt);
        if (EstadoPuerto80.Ocupado(pid))
        {
            config.Puerto80Libre = false;
            // Falls back to "otro programa" when no name is found, capped at 200 characters.
            config.Puerto80Ocupado = Acotar(_sistema.QuienUsaPuerto(ConstantesCertificados.PuertoLetsEncrypt) ?? "otro programa", 200);
            _informar($"Puerto 80: ocupado por {config.Puerto80Ocupado}.");
            return;
        }

        // When not occupied, port 80 counts as free. A null pid means nothing listens, and any
        // other pid is reported as shared through HTTP.sys.
        config.Puerto80Libre = true;
        config.Puerto80Ocupado = null;
        if (pid is null)
        {
            _informar("Puerto 80: libre.");
            return;
        }
        // A missing name also falls back to "HTTP.sys", producing the plain "libre" message.
        var quien = _sistema.QuienUsaPuerto(ConstantesCertificados.PuertoLetsEncrypt) ?? "HTTP.sys";
        _informar(quien == "HTTP.sys"
            ? "Puerto 80: libre (lo atiende HTTP.sys)."
            : $"Puerto 80: compartido con {quien} por HTTP.sys; Let's Encrypt puede validar.");
    }

    /// <summary>Qué tendría que desalojar Let's Encrypt del puerto 80; null si libre o compartido con IIS.</summary>
    private string? QuienOcupaPuerto80()
    {
        // Queried again at issue time rather than reusing the detection result from earlier in the
        // run.
        var pid = _sistema.PidEscuchando(ConstantesCertificados.PuertoLetsEncrypt);
        if (!EstadoPuerto80.Ocupado(pid))
            return null;
        return Acotar(_sistema.QuienUsaPuerto(ConstantesCertificados.PuertoLetsEncrypt) ?? "otro programa", 200);
    }

    /// <summary>Puertos que ocupan otros: los que escuchan y los de los sitios, menos los propios.</summary>
    private HashSet<int> OcupadosAjenos(IReadOnlySet<int> propios)
    {
        // Listening ports and site ports are combined, and ToHashSet removes repeats.
        var candidatos = _sistema.PuertosEnEscucha().Concat(_sistema.PuertosDeSitios().Keys);
        return candidatos.Where(p => !propios.Contains(p)).ToHashSet();
    }

    private void QuitarSslCertSiHay(string hostPort)
    {
        // Removal is requested only when a thumbprint is currently bound to that key.
        if (_sistema.HuellaSslCert(hostPort) is not null)
            _sistema.QuitarSslCert(hostPort);
    }

    private void Registrar(bool exito, string mensaje)
    {
        // The entry is added to the context and saved with the rest of the run. The text is cut to
        // 500 characters.
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = Ahora,
            Tipo = TipoEvento.CertificadoHttps,
            Exito = exito,
            Mensaje = Recortar(mensaje, 500),
        });
    }

    /// <summary>
    /// For example ("ejemplo.com", 8443) becomes "ejemplo.com:8443".
    /// </summary>
    private static string HostPort(string dominio, int puerto) => $"{dominio}:{puerto}";

    /// <summary>
    /// Only InvalidOperationException messages reach the panel, so the messages thrown in this
    /// class are shown as written.
    /// </summary>
    private static string MensajeDe(Exception ex)
        => ex is InvalidOperationException ? ex.Message : "No se pudo aplicar el certificado. Revisa el registro del servidor.";

    /// <summary>
    /// For example, a 450-character text keeps its first 400.
    /// </summary>
    private static string Recortar(string texto, int largo = LongitudMensaje)
        => texto.Length <= largo ? texto : texto[..largo];

    /// <summary>
    /// Null or empty text is returned unchanged, and only longer text is cut.
    /// </summary>
    private static string? Acotar(string? texto, int largo)
        => texto is { Length: > 0 } t && t.Length > largo ? t[..largo] : texto;

    /// <summary>Lista de puertos separada por comas, sin pasarse de <paramref name="largo"/> caracteres.</summary>
    private static string PuertosComoTexto(IEnumerable<int> puertos, int largo)
    {
        // Ports are taken in ascending order, each costing its length plus one for a comma, and
        // the loop stops at the first that does not fit. With a limit of 10, ports 80, 443 and
        // 8080 use 3, then 7, then would need 12, giving "80,443".
        var partes = new List<string>();
        var usados = 0;
        foreach (var puerto in puertos.OrderBy(p => p))
        {
            var texto = puerto.ToString(CultureInfo.InvariantCulture);
            if (usados + texto.Length + 1 > largo)
                break;
            partes.Add(texto);
            usados += texto.Length + 1;
        }
        // With no ports this returns an empty string, which Detectar reports as "ninguno".
        return string.Join(',', partes);
    }
}
