using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Security;
using Pelterio.Licencias.Cliente.Contrato;
using Pelterio.Licencias.Cliente.Estado;
using Pelterio.Licencias.Cliente.Firma;
using Pelterio.Licencias.Cliente.Http;
using Pelterio.Licencias.Cliente.Huella;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Activación, registro, renovación y estado de la licencia de la instalación.
/// El estado se guarda en la BD y se publica en la caché de licencia.
/// </summary>
public sealed class ServicioLicencia : IEstadoLicencia
{
    // Sustituto para sobres ilegibles o incompletos: EvaluadorLicencia recibe un sobre que no verifica.
    private static readonly SobreLicencia SobreIlegible = new SobreLicencia(Kid: "", Datos: "", Firma: "");

    // Tiempo máximo del registro al asegurar la fila en el arranque.
    private static readonly TimeSpan LimiteRegistroArranque = TimeSpan.FromSeconds(10);

    public const string MensajeSinRed = "No se pudo contactar al servidor de licencias; revisa la conexión a internet del servidor.";
    public const string MensajeCredencialReemplazada = "Alguien reactivó esta clave en otro equipo o se reemplazó la credencial; captura la clave de nuevo.";
    public const string MensajeSinVerificar = "El servidor de licencias entregó una licencia que no se pudo verificar.";
    public const string MensajeRegistroSinVerificar = "El servidor de licencias entregó un comprobante de registro que no se pudo verificar.";
    public const string MensajeCredencialIlegible = "No se pudo leer la credencial guardada; captura la clave de nuevo.";

    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;
    private readonly ClienteLicencias _cliente;
    private readonly IProveedorHuella _huella;
    private readonly VerificadorLicencias _verificador;
    private readonly CacheLicencia _cache;
    private readonly TimeProvider _reloj;
    private readonly ContadorFuncionamiento _contador;
    private readonly CandadoLicencia _candado;

    public ServicioLicencia(AppDbContext db, ISecretProtector protector, ClienteLicencias cliente, IProveedorHuella huella,
        VerificadorLicencias verificador, CacheLicencia cache, TimeProvider reloj, ContadorFuncionamiento contador,
        CandadoLicencia candado)
    {
        _db = db;
        _protector = protector;
        _cliente = cliente;
        _huella = huella;
        _verificador = verificador;
        _cache = cache;
        _reloj = reloj;
        _contador = contador;
        _candado = candado;
    }

    /// <summary>Captura de clave: activa la licencia informando el número de empresas activas.</summary>
    public async Task<ResultadoOperacionLicencia> ActivarAsync(string clave, CancellationToken ct)
    {
        // A null key becomes empty, and the key is trimmed and uppercased, so " abc-1 " and
        // "ABC-1" send the same key.
        clave = (clave ?? "").Trim().ToUpperInvariant();
        if (clave.Length == 0) return new ResultadoOperacionLicencia(false, "Escribe la clave de tu licencia.");

        await CargarFilaAsync(ct); // la fila ya existe para cuando se aplique el resultado
        var huellaActual = _huella.ObtenerHuella();
        var empresas = await _db.Empresas.CountAsync(e => e.Activa, ct);
        var resultado = await _cliente.ActivarAsync(new SolicitudActivacion(
            clave, huellaActual, System.Environment.MachineName, VersionProducto.Actual, empresas), ct);
        // A rejection message from the server wins; otherwise the network error is appended in
        // parentheses to MensajeSinRed.
        if (!resultado.Aceptado)
            return new ResultadoOperacionLicencia(false, resultado.Rechazo?.Mensaje
                ?? (resultado.ErrorRed is null ? MensajeSinRed : $"{MensajeSinRed} ({resultado.ErrorRed})"));
        // The envelope is verified before anything is written, so a failed activation leaves the
        // row untouched.
        if (!SobreVerifica(resultado.Valor?.Sobre)) return new ResultadoOperacionLicencia(false, MensajeSinVerificar);

        var ahora = _reloj.GetUtcNow();
        // El sobre nuevo ya verificó: se guarda serializado junto con la credencial cifrada
        var sobreJson = resultado.Valor!.Sobre.ASerializado();
        // Only the protected form of the credential is stored in the row.
        var credencial = _protector.Protect(resultado.Valor.Credencial);
        // El registro solo se copia si prueba esta huella
        var registroJson = ComprobanteDeEstaHuella(resultado.Valor.Registro, huellaActual) is null ? null : resultado.Valor.Registro.ASerializado();
        // The change is applied to a row freshly reloaded inside the lock, not to the instance
        // loaded above.
        await AplicarYEvaluarAsync(fila =>
        {
            // Una activación nueva borra el rechazo del servidor, la gracia y el último error.
            fila.SobreJson = sobreJson;
            fila.CredencialCifrada = credencial;
            fila.RechazoServidor = null;
            fila.InicioGraciaUtc = null;
            fila.UltimoError = null;
            fila.UltimaRenovacionUtc = ahora.UtcDateTime;
            fila.UltimoIntentoUtc = ahora.UtcDateTime;
            // A registration that does not prove this fingerprint keeps the previously stored
            // RegistroJson.
            if (registroJson is not null) fila.RegistroJson = registroJson;
        }, ct);
        return new ResultadoOperacionLicencia(true, null);
    }

    /// <summary>Registra la instalación en el servidor de licencias. Los errores quedan en la fila.</summary>
    public async Task<ResultadoOperacionLicencia> RegistrarAsync(CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow();
        // The network call runs before the lock is taken, so a slow server does not block state
        // reads.
        var (registroJson, error) = await PedirRegistroAsync(ct);
        await AplicarYEvaluarAsync(fila =>
        {
            fila.UltimoIntentoUtc = ahora.UtcDateTime;
            if (registroJson is not null) fila.RegistroJson = registroJson;
            // Success clears the previous error; a failure is stored cut to 500 characters.
            fila.UltimoError = error is null ? null : TextoPendiente.Recortar(error, 500);
        }, ct);
        return new ResultadoOperacionLicencia(error is null, error);
    }

    /// <summary>Renovación: extiende la licencia con la credencial de la instalación, sin la clave.</summary>
    public async Task<ResultadoOperacionLicencia> RenovarAsync(CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow();
        var fila = await CargarFilaAsync(ct);
        var sobreJson = fila.SobreJson;
        // This snapshot is compared at the end to detect an activation that replaced the
        // credential during this run.
        var credencialCifrada = fila.CredencialCifrada;

        // El registro se pide en la misma corrida que la renovación.
        var (registroJson, errorRegistro) = await PedirRegistroAsync(ct);

        string? error;
        Action<LicenciaInstalacion>? resultado = null; // el desenlace de la renovación
        if (sobreJson is null || credencialCifrada is null)
        {
            error = errorRegistro; // sin licencia no hay nada que renovar: el UltimoError es el del registro
        }
        else
        {
            string? credencial = null;
            // Unprotect may throw CryptographicException; that case is handled like a null
            // credential.
            try { credencial = _protector.Unprotect(credencialCifrada); }
            catch (CryptographicException) { /* credencial ilegible: se pide la clave de nuevo */ }
            if (credencial is null)
            {
                error = MensajeCredencialIlegible;
            }
            else
            {
                var empresas = await _db.Empresas.CountAsync(e => e.Activa, ct);
                var huellaActual = _huella.ObtenerHuella();
                var r = await _cliente.RenovarAsync(credencial, new SolicitudRenovacion(
                    huellaActual, System.Environment.MachineName, VersionProducto.Actual, empresas), ct);
                // This check must come before the plain Aceptado branch, or an unverifiable
                // envelope would be stored.
                if (r.Aceptado && !SobreVerifica(r.Valor?.Sobre))
                {
                    error = MensajeSinVerificar; // respuesta sin una licencia válida: las marcas no se tocan
                }
                else if (r.Aceptado)
                {
                    var nuevoSobre = r.Valor!.Sobre.ASerializado();
                    resultado = f =>
                    {
                        f.SobreJson = nuevoSobre;
                        f.UltimaRenovacionUtc = ahora.UtcDateTime;
                    };
                    error = null;
                }
                else if (r.MotivoBloqueo is { } motivo)
                {
                    // Stored as an int; Persistido casts it back to MotivoLicencia.
                    resultado = f => f.RechazoServidor = (int)motivo; // rechazo del servidor con motivo de bloqueo
                    error = r.Rechazo!.Mensaje;
                }
                else
                {
                    // La credencial quedó sin efecto (reactivada en otro equipo o reemplazada): no es caída.
                    if (r.Rechazo?.Codigo is "credencial_invalida" or "vinculada_otro_equipo")
                        error = MensajeCredencialReemplazada;
                    else
                        error = r.Rechazo?.Mensaje ?? r.ErrorRed ?? MensajeSinRed;
                }
            }
        }

        // The attempt time and the registration are always stored, even when the credential
        // changed, because they do not depend on the credential.
        await AplicarYEvaluarAsync(f =>
        {
            f.UltimoIntentoUtc = ahora.UtcDateTime;
            if (registroJson is not null) f.RegistroJson = registroJson;
            // Si la credencial cambió mientras corría la renovación, el desenlace y el error de esta corrida no se aplican.
            if (f.CredencialCifrada != credencialCifrada) return;
            resultado?.Invoke(f);
            f.UltimoError = error is null ? null : TextoPendiente.Recortar(error, 500);
        }, ct);
        return new ResultadoOperacionLicencia(error is null, error);
    }

    /// <summary>
    /// Pide el comprobante de registro de esta instalación: devuelve su JSON si prueba este hardware, o el error.
    /// </summary>
    private async Task<(string? RegistroJson, string? Error)> PedirRegistroAsync(CancellationToken ct)
    {
        string? huellaActual = _huella.ObtenerHuella();
        int cantidadEmpresas = await _db.Empresas.CountAsync(e => e.Activa, ct);
        var r = await _cliente.RegistrarAsync(new SolicitudRegistro(
            huellaActual, System.Environment.MachineName, VersionProducto.Actual, cantidadEmpresas), ct);
        // The server's rejection message takes precedence over the network error, which takes
        // precedence over MensajeSinRed.
        if (!r.Aceptado) return (null, r.Rechazo?.Mensaje ?? r.ErrorRed ?? MensajeSinRed);
        // A receipt that verifies but names another fingerprint counts as unverified.
        if (ComprobanteDeEstaHuella(r.Valor!.Registro, huellaActual) is null) return (null, MensajeRegistroSinVerificar);
        return (r.Valor.Registro.ASerializado(), null);
    }

    /// <summary>El sobre debe traer Kid, Datos y Firma y además verificar.</summary>
    private bool SobreVerifica(SobreLicencia? sobre)
        => sobre is { Kid.Length: > 0, Datos.Length: > 0, Firma.Length: > 0 } && _verificador.Verificar(sobre!).EsValida;

    /// <summary>Los datos del registro, solo si verifica y lleva la huella pedida.</summary>
    private DatosRegistro? ComprobanteDeEstaHuella(SobreRegistro? registro, string huellaActual)
    {
        var verificacion = _verificador.VerificarRegistro(registro);
        // The fingerprint is compared with ordinal comparison, ignoring case.
        return verificacion.Datos is { } datos && string.Equals(datos.Huella, huellaActual, StringComparison.OrdinalIgnoreCase)
            ? datos
            : null;
    }

    /// <summary>Credencial en claro, o null si no hay o no se puede leer.</summary>
    public async Task<string?> LeerCredencialAsync(CancellationToken ct)
    {
        // AsNoTracking keeps this read from attaching a second instance of the row to the context.
        var fila = await _db.LicenciasInstalacion.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (fila?.CredencialCifrada is null) return null;
        try { return _protector.Unprotect(fila.CredencialCifrada); }
        catch (CryptographicException) { return null; } // valor ilegible da lo mismo que ausente
    }

    /// <summary>Estado actual de la licencia, desde la caché si está disponible.</summary>
    public async Task<EstadoLicenciaActual> ObtenerEstadoAsync(CancellationToken ct)
    {
        // This is a fast path without the lock; EvaluarYGuardarAsync checks the cache again after
        // taking it.
        var enCache = _cache.Obtener();
        if (enCache is not null) return enCache;
        return await EvaluarYGuardarAsync(ct, reutilizarCache: true);
    }

    /// <summary>Evalúa y guarda el tiempo de funcionamiento transcurrido, sin usar la caché.</summary>
    public Task GuardarFuncionamientoAsync(CancellationToken ct) => EvaluarYGuardarAsync(ct, reutilizarCache: false);

    /// <summary>Crea la fila si falta y registra la instalación si aún no tiene un comprobante de este hardware.</summary>
    public async Task AsegurarFilaAsync(CancellationToken ct)
    {
        var fila = await CargarFilaAsync(ct);
        // If the hardware changed, the stored receipt no longer matches the current fingerprint
        // and the installation registers again.
        if (ComprobanteDeEstaHuella(fila.RegistroJson is null ? null : SobreRegistro.DeSerializado(fila.RegistroJson), _huella.ObtenerHuella()) is not null) return;
        // El registro tiene un límite de tiempo; toda falla se absorbe salvo la cancelación del llamador.
        try
        {
            // The linked token is cancelled either by the caller or after 10 seconds. The catch
            // filter absorbs that timeout, but the caller's own cancellation propagates.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(LimiteRegistroArranque);
            await RegistrarAsync(limite.Token);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    // Obtiene o crea la fila única de la licencia; si otra ejecución la creó antes, se vuelve a leer.
    private async Task<LicenciaInstalacion> CargarFilaAsync(CancellationToken ct)
    {
        var fila = await _db.LicenciasInstalacion.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (fila is not null) return fila;
        // The licence is a single row with Id 1; every read looks it up by that id.
        fila = new LicenciaInstalacion { Id = 1 };
        _db.LicenciasInstalacion.Add(fila);
        try
        {
            await _db.SaveChangesAsync(ct);
            return fila;
        }
        catch (DbUpdateException ex)
        {
            _db.Entry(fila).State = EntityState.Detached; // no cae sobre las escrituras posteriores
            // A unique-index violation means another run created the row first, so only other
            // failures are logged.
            if (!ErroresBase.EsIndiceUnico(ex))
            {
                // La falla de creación queda en el log antes de volver a leer la fila.
                var detalle = "Licencia: no se pudo crear la fila de la instalación. " + ErroresBase.Detalle(ex);
                try
                {
                    // The message is cut to 4000 characters.
                    _db.Logs.Add(new LogEvento { TimestampUtc = _reloj.GetUtcNow().UtcDateTime, Tipo = TipoEvento.Licencia, Exito = false, Mensaje = ErroresBase.Recortar(detalle, 4000) });
                    await _db.SaveChangesAsync(ct);
                }
                catch (Exception logEx) when (logEx is not OperationCanceledException)
                {
                    // Un fallo del log propio no oculta la causa original.
                    _db.ChangeTracker.Clear();
                }
            }
            // FirstAsync throws if the row still does not exist, so a creation failure that was
            // not a race surfaces here.
            return await _db.LicenciasInstalacion.FirstAsync(x => x.Id == 1, ct);
        }
    }

    // Carga la fila y la recarga desde la BD para trabajar con sus valores actuales.
    private async Task<LicenciaInstalacion> CargarFilaFrescaAsync(CancellationToken ct)
    {
        var fila = await CargarFilaAsync(ct);
        // The context may already track the row from an earlier read; the reload replaces its
        // values with those in the database.
        await _db.Entry(fila).ReloadAsync(ct);
        return fila;
    }

    private async Task<EstadoLicenciaActual> EvaluarYGuardarAsync(CancellationToken ct, bool reutilizarCache)
    {
        // The lock serialises evaluations and writes, so two callers never evaluate or save the
        // row at the same time.
        using var _ = await _candado.TomarAsync(ct);
        if (reutilizarCache) // dentro del candado: si otro ya evaluó, se usa su resultado
        {
            var enCache = _cache.Obtener();
            if (enCache is not null) return enCache;
        }
        var fila = await CargarFilaFrescaAsync(ct);
        var estado = await EvaluarAsync(fila, ct);
        _cache.Guardar(estado);
        return estado;
    }

    // Única compuerta de escritura: dentro del candado lee la fila fresca, aplica el cambio, guarda, evalúa
    // e invalida la caché. El guardado usa CancellationToken.None para no quedar a medias.
    private async Task AplicarYEvaluarAsync(Action<LicenciaInstalacion> aplicar, CancellationToken ct)
    {
        using var _ = await _candado.TomarAsync(ct);
        var fila = await CargarFilaFrescaAsync(ct);
        aplicar(fila);
        await _db.SaveChangesAsync(CancellationToken.None);
        // Evaluation runs after the save so it sees the new values. Its result is discarded and
        // the cache invalidated, so the next read evaluates again.
        await EvaluarAsync(fila, ct);
        _cache.Invalidar();
    }

    private async Task<EstadoLicenciaActual> EvaluarAsync(LicenciaInstalacion fila, CancellationToken ct)
    {
        var empresas = await _db.Empresas.CountAsync(e => e.Activa, ct);
        // An envelope that cannot be read reaches the evaluator as SobreIlegible instead of null,
        // so it counts as present but unverified.
        var sobre = fila.SobreJson is null ? null : SobreValido(fila.SobreJson);
        var registro = fila.RegistroJson is null ? null : SobreRegistro.DeSerializado(fila.RegistroJson);
        var previo = Persistido(fila);
        var ev = new EvaluadorLicencia(_verificador).Evaluar(sobre, registro, _huella.ObtenerHuella(), empresas, _contador.TomarTranscurrido(), previo);
        if (ev.NuevoEstadoPersistido != previo) // no se guarda un estado que no cambió
        {
            Aplicar(fila, ev.NuevoEstadoPersistido);
            // As in AplicarYEvaluarAsync, the save ignores cancellation so the evaluated state is
            // not lost halfway.
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        return new EstadoLicenciaActual(ev.Estado, ev.Motivo, ev.Mensaje, ev.DiasRestantes, ev.Datos,
            fila.SobreJson is not null, empresas, fila.UltimaRenovacionUtc, fila.UltimoIntentoUtc, fila.UltimoError);
    }

    // Sobre ilegible o incompleto: se evalúa como un sobre que no verifica.
    private static SobreLicencia SobreValido(string json)
    {
        var sobre = SobreLicencia.DeSerializado(json);
        // These are the same three non-empty fields that SobreVerifica requires.
        return sobre is { Kid.Length: > 0, Datos.Length: > 0, Firma.Length: > 0 } ? sobre : SobreIlegible;
    }

    /// <summary>
    /// FuncionamientoTicks round-trips through TimeSpan ticks; for example, 1 hour is stored as
    /// 36000000000.
    /// </summary>
    private static EstadoPersistido Persistido(LicenciaInstalacion f)
        => new(
            InicioGraciaUtc: DtoN(f.InicioGraciaUtc),
            ReferenciaFirmadaUtc: DtoN(f.ReferenciaFirmadaUtc),
            FuncionamientoDesdeReferencia: TimeSpan.FromTicks(f.FuncionamientoTicks),
            RechazoServidor: f.RechazoServidor is { } r ? (MotivoLicencia)r : null);

    // Las entidades persisten en UTC; el evaluador trabaja en DateTimeOffset.
    private static void Aplicar(LicenciaInstalacion f, EstadoPersistido p)
    {
        f.InicioGraciaUtc = p.InicioGraciaUtc?.UtcDateTime;
        f.ReferenciaFirmadaUtc = p.ReferenciaFirmadaUtc?.UtcDateTime;
        f.FuncionamientoTicks = p.FuncionamientoDesdeReferencia.Ticks;
        f.RechazoServidor = p.RechazoServidor is { } m ? (int)m : null;
    }

    /// <summary>
    /// Values read from the database may come back with Unspecified kind. Without SpecifyKind,
    /// DateTimeOffset would apply the local offset.
    /// </summary>
    private static DateTimeOffset Dto(DateTime utc) => new(DateTime.SpecifyKind(utc, DateTimeKind.Utc));

    private static DateTimeOffset? DtoN(DateTime? utc) => utc is { } v ? Dto(v) : null;
}
