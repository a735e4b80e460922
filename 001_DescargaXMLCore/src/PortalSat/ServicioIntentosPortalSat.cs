using DescargaXML.Core.Datos;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Coordina las descargas del portal del SAT: solicitar un intento, encolarlo en Hangfire,
/// decidir cuándo puede correr (un solo navegador a la vez por computadora), y vigilar
/// los intentos que se quedaron colgados.
/// </summary>
public class ServicioIntentosPortalSat
{
    public const string Cola = "portal-sat";

    private readonly AppDbContext _db;
    private readonly IBackgroundJobClient _jobs;
    private readonly TimeProvider _reloj;
    private readonly IEsperaPortalSat _espera;
    private readonly TimeSpan _pausa;
    private readonly ISecretProtector _protector;
    private readonly IAvisoPendientes? _avisoPendientes;

    /// <summary>
    /// Length in characters. Example: a 1500-character text is stored as its first 1000.
    /// </summary>
    private const int MaxMensaje = 1000;

    public ServicioIntentosPortalSat(AppDbContext db, IBackgroundJobClient jobs, TimeProvider reloj, IEsperaPortalSat espera, IOptions<OpcionesIntentosPortalSat> opciones, ISecretProtector protector, IAvisoPendientes? avisoPendientes = null)
    {
        _avisoPendientes = avisoPendientes;
        _protector = protector;
        _db = db;
        _jobs = jobs;
        _reloj = reloj;
        _espera = espera;
        // A negative setting is clamped to zero. Example: -5 becomes a 0 s pause.
        _pausa = TimeSpan.FromSeconds(Math.Max(0, opciones.Value.PausaEntreEmpresasSegundos));
    }

    /// <summary>Ahora en UTC, igual que <see cref="LogEvento.TimestampUtc"/>.</summary>
    public DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>Agrega al mensaje el resultado del cierre de sesión, si lo hay.</summary>
    public static string ConCierre(string mensaje, string? cierre) => cierre == null ? mensaje : mensaje + ". Cierre de sesión: " + cierre;

    /// <summary>
    /// Lo que se guarda en un mensaje o en un detalle. Una respuesta del SAT puede traer texto de
    /// más; sin recortar, esa columna crecía sin límite.
    /// </summary>
    public static string? Recortar(string? texto) => texto == null || texto.Length <= MaxMensaje ? texto : texto[..MaxMensaje];

    // Un intento cuyo mensaje dice que no se inició sesión es un error de entrada al portal.
    public static bool EsErrorDeEntrada(string? mensaje) => mensaje != null && mensaje.Contains("no se inició sesión", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Corre un intento automático de una corrida con el servicio de su documento: un error inesperado deja el
    /// intento fallido. Devuelve si hay que cortar la corrida, con el corte ya registrado.
    /// </summary>
    public async Task<bool> CorrerAutomaticoAsync(IDocumentoPortalSat documento, int intentoId, CorteErroresEntrada corte, CancellationToken ct)
    {
        try
        {
            await documento.EjecutarIntentoAsync(intentoId, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            await MarcarFallidoInesperadoAsync(intentoId, ex, ct);
        }

        if (!await DebeCortarTrasAsync(intentoId, corte, ct))
            return false;
        await RegistrarCorteAutomaticoAsync(ct);
        return true;
    }

    /// <summary>
    /// Registra en <paramref name="corte"/> el estado y el mensaje del intento, y dice si ya hay que
    /// cortar la corrida por errores de entrada seguidos.
    /// </summary>
    public async Task<bool> DebeCortarTrasAsync(int intentoId, CorteErroresEntrada corte, CancellationToken ct)
    {
        var intento = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.Id == intentoId)
            .Select(i => new { i.Estado, i.Mensaje })
            .FirstOrDefaultAsync(ct);
        // A missing attempt returns false and is not registered in corte.
        return intento != null && corte.Registrar(intento.Estado, intento.Mensaje);
    }

    /// <summary>
    /// Marca como <c>Fallido</c>, con el motivo dado, los intentos que aún estaban <c>Pendiente</c>
    /// cuando la corrida se cortó, y deja un evento en la bitácora por cada uno.
    /// </summary>
    public async Task MarcarNoIntentadosAsync(IEnumerable<int> ids, string motivo, CancellationToken ct)
    {
        // Materialized once so the query gets a fixed list for Contains. An empty list finds
        // nothing and returns without saving.
        var lista = ids.ToList();
        // _db viene del ámbito que lanzó la corrida y ya es de larga vida: sus rastreos guardan
        // las corridas vistas y cada guardado releía y re-limpiaba todas las anteriores.
        _db.ChangeTracker.Clear();
        // Only still-Pendiente attempts change. Attempts that started or finished in the meantime
        // keep their state.
        var pendientes = await _db.IntentosPortalSat
            .Where(i => lista.Contains(i.Id) && i.Estado == EstadoIntentoPortalSat.Pendiente)
            .ToListAsync(ct);
        if (pendientes.Count == 0)
            return;
        var ahora = Ahora;
        foreach (var i in pendientes)
        {
            i.Estado = EstadoIntentoPortalSat.Fallido;
            i.Mensaje = Recortar(motivo);
            i.TerminadoUtc = ahora;
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = ahora,
                EmpresaId = i.EmpresaId,
                Tipo = TipoEvento.PortalSat,
                Exito = false,
                Mensaje = Recortar(motivo)
            });
        }
        // Notification happens only after the save succeeds. If the save throws, nothing is
        // re-evaluated.
        await _db.SaveChangesAsync(ct);
        // Sin avisarlo, el aviso de pendientes seguía diciendo «bajando» hasta que se recargara la página.
        foreach (var tipo in pendientes.GroupBy(i => i.TipoDocumento))
            _avisoPendientes?.Reevaluar(tipo.Select(i => i.EmpresaId).ToArray(), FuentesDe(tipo.Key));
    }

    /// <summary>Deja en la bitácora que la corrida se detuvo por el corte automático.</summary>
    public async Task RegistrarCorteAutomaticoAsync(CancellationToken ct)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = Ahora,
            Tipo = TipoEvento.PortalSat,
            Exito = false,
            Mensaje = MensajeCorteAutomatico
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Cuántos errores de entrada seguidos basta con ver para llegar a la conclusión de que este
    /// computador no entra al SAT.
    /// </summary>
    public const int ErroresEntradaParaCortar = 2;

    /// <summary>
    /// Texto del intento que no se hizo por el corte automático: así, el que mira una empresa puede
    /// saber que no se intentó por este motivo y volver a pedirla.
    /// </summary>
    public const string MensajeNoIntentado = "No se intentó: el portal del SAT respondió su página de error en la entrada en 2 empresas seguidas; vuelve a intentarlo más tarde.";

    /// <summary>
    /// El mensaje del evento de bitácora del corte automático de una corrida.
    /// <see cref="MensajeNoIntentado"/> queda para el mensaje por intento.
    /// </summary>
    public const string MensajeCorteAutomatico = "Se detuvo la corrida: el portal del SAT respondió su página de error en la entrada en 2 empresas seguidas; las demás empresas se intentan en la siguiente corrida.";

    public async Task<ResultadoSolicitud> SolicitarAsync(int empresaId, TipoDocumentoPortalSat tipo, CancellationToken ct, int? ejercicio = null, int? periodoDesde = null, int? periodoHasta = null, int? ejercicioDesde = null, OrigenLote origen = OrigenLote.Manual, int? solicitadoPorUsuarioId = null)
        => await EnCandadoAsync(() => SolicitarSinCandadoAsync(empresaId, tipo, ct, ejercicio, periodoDesde, periodoHasta, ejercicioDesde, origen, solicitadoPorUsuarioId), ct);

    /// <summary>
    /// For callers already holding the lock through EnCandadoAsync. Calling SolicitarAsync from
    /// there would block on the same semaphore.
    /// </summary>
    public Task<ResultadoSolicitud> SolicitarDentroDelCandadoAsync(int empresaId, TipoDocumentoPortalSat tipo, CancellationToken ct, int? ejercicio = null, int? periodoDesde = null, int? periodoHasta = null, int? ejercicioDesde = null, OrigenLote origen = OrigenLote.Manual, int? usuarioId = null)
        => SolicitarSinCandadoAsync(empresaId, tipo, ct, ejercicio, periodoDesde, periodoHasta, ejercicioDesde, origen, usuarioId);

    // Los intentos de un tipo de documento que siguen vivos: Pendiente o EnProceso dentro de su
    // tiempo máximo.
    public IQueryable<IntentoPortalSat> Vivos(TipoDocumentoPortalSat tipo)
    {
        // Vivos uses strict > and MarcarInterrumpidosAsync uses <=, so every Pendiente or
        // EnProceso attempt is in exactly one of the two. Example: a Pendiente created at 10:00 is
        // alive until just before 16:00; from 16:00 on it counts as stuck.
        var limitePendiente = Ahora - VidaPendiente;
        var limiteEnProceso = Ahora - VidaEnProceso;
        return _db.IntentosPortalSat
            .Where(i => i.TipoDocumento == tipo && (
                (i.Estado == EstadoIntentoPortalSat.Pendiente && i.CreadoUtc > limitePendiente) ||
                (i.Estado == EstadoIntentoPortalSat.EnProceso && (i.IniciadoUtc ?? i.CreadoUtc) > limiteEnProceso)));
    }

    // Hasta cuánto puede estar un intento "vivo" en cada estado; pasado ese tiempo se da por
    // interrumpido (ver MarcarInterrumpidosAsync).
    public static readonly TimeSpan VidaEnProceso = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan VidaPendiente = TimeSpan.FromHours(6);

    /// <summary>
    /// Static, so a single lock covers every instance of this service in the process. It does not
    /// coordinate separate processes. SemaphoreSlim is not reentrant, so code already inside
    /// EnCandadoAsync must not call SolicitarAsync or SolicitarTodasAsync, or it waits on itself
    /// forever.
    /// </summary>
    private static readonly SemaphoreSlim CandadoSolicitudes = new(1, 1);

    private async Task<ResultadoSolicitud> SolicitarSinCandadoAsync(int empresaId, TipoDocumentoPortalSat tipo, CancellationToken ct, int? ejercicio, int? periodoDesde, int? periodoHasta, int? ejercicioDesde, OrigenLote origen, int? solicitadoPorUsuarioId)
    {
        var empresaActiva = await _db.Empresas.AnyAsync(e => e.Id == empresaId && e.Activa, ct);
        if (!empresaActiva)
            return new ResultadoSolicitud(false, "La empresa no existe o no está activa.", null);

        // This check is only reliable because it runs under the lock. Without the lock, two
        // concurrent requests could both see nothing alive and create two attempts for the same
        // company and type.
        var yaVivo = await Vivos(tipo).AnyAsync(i => i.EmpresaId == empresaId, ct);
        if (yaVivo)
            return new ResultadoSolicitud(false, "Ya hay una descarga en proceso para esta empresa.", null);

        var intentoId = await CrearIntentoAsync(empresaId, tipo, origen, EstadoIntentoPortalSat.Pendiente, ct, ejercicio, periodoDesde, periodoHasta, ejercicioDesde, solicitadoPorUsuarioId);
        // Enqueued after the save, so the job receives an id that already exists. Hangfire
        // supplies its own token to CancellationToken parameters when it runs the job.
        _jobs.Enqueue<IntentoPortalSatJob>(j => j.EjecutarAsync(intentoId, CancellationToken.None));
        return new ResultadoSolicitud(true, "Descarga solicitada. Tarda unos minutos.", intentoId);
    }

    /// <summary>
    /// Pide la descarga para todas las empresas activas con e.firma completa (o solo las indicadas)
    /// que no tengan una descarga viva, dentro del candado, y las encola como un solo lote.
    /// </summary>
    public async Task<ResultadoSolicitud> SolicitarTodasAsync(TipoDocumentoPortalSat tipo, CancellationToken ct, int? ejercicio = null, int? periodoDesde = null, int? periodoHasta = null, IReadOnlyCollection<int>? soloEmpresaIds = null, int? ejercicioDesde = null)
        => await EnCandadoAsync(() => SolicitarTodasSinCandadoAsync(tipo, ct, ejercicio, periodoDesde, periodoHasta, soloEmpresaIds, ejercicioDesde), ct);

    private async Task<ResultadoSolicitud> SolicitarTodasSinCandadoAsync(TipoDocumentoPortalSat tipo, CancellationToken ct, int? ejercicio, int? periodoDesde, int? periodoHasta, IReadOnlyCollection<int>? soloEmpresaIds, int? ejercicioDesde)
    {
        var vivos = Vivos(tipo);
        // Requires the same three e.firma fields that DescargarConEfirmaAsync checks. Ids in
        // soloEmpresaIds that are inactive, incomplete or already alive are dropped without
        // notice. Null means all companies.
        var empresas = await _db.Empresas
            .Where(e => e.Activa && e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null)
            .Where(e => !vivos.Any(i => i.EmpresaId == e.Id))
            .Where(e => soloEmpresaIds == null || soloEmpresaIds.Contains(e.Id))
            .OrderBy(e => e.Id)
            .Select(e => e.Id)
            .ToListAsync(ct);  // orden estable
        // With no companies, no attempt is created and no job is queued.
        if (empresas.Count == 0)
            return new ResultadoSolicitud(false, "No hay empresas por bajar: todas tienen una descarga en curso o les falta la e.firma.", null);

        // Todos los intentos llevan la misma marca de horario: es una sola "descarga a todas".
        var ahora = Ahora;
        var intentos = empresas
            .Select(id => new IntentoPortalSat
            {
                EmpresaId = id,
                TipoDocumento = tipo,
                Origen = OrigenLote.Manual,
                Estado = EstadoIntentoPortalSat.Pendiente,
                CreadoUtc = ahora,
                Ejercicio = ejercicio,
                PeriodoDesde = periodoDesde,
                PeriodoHasta = periodoHasta,
                EjercicioDesde = ejercicioDesde
            })
            .ToList();
        _db.IntentosPortalSat.AddRange(intentos);
        await _db.SaveChangesAsync(ct);
        // Read after SaveChangesAsync because EF Core fills the generated keys only when it saves.
        var ids = intentos.Select(i => i.Id).ToArray();
        _jobs.Enqueue<LotePortalSatJob>(j => j.EjecutarAsync(ids, CancellationToken.None));
        return new ResultadoSolicitud(true, $"Se solicitaron {ids.Length} empresas. Se bajan una tras otra, con una pausa entre cada una. Si el SAT responde con error en {ErroresEntradaParaCortar} empresas seguidas, se detiene.", null);
    }

    /// <summary>
    /// Entrada serializada para todo lo que crea intentos: una acción a la vez, para que dos
    /// solicitudes no se crucen.
    /// </summary>
    public async Task<T> EnCandadoAsync<T>(Func<Task<T>> accion, CancellationToken ct)
    {
        // The wait sits outside the try: if ct cancels while waiting, nothing was acquired and
        // Release is not called.
        await CandadoSolicitudes.WaitAsync(ct);
        try
        {
            return await accion();
        }
        finally
        {
            CandadoSolicitudes.Release();
        }
    }

    /// <summary>Espera a que pase la pausa configurada desde que terminó el último intento que usó el navegador, y luego marca este como "usó el navegador".</summary>
    public async Task EsperarPausaYMarcarNavegadorAsync(IntentoPortalSat intento, CancellationToken ct)
    {
        // Only attempts that used the browser and have finished count. An attempt that is still
        // running has no TerminadoUtc and does not delay this one.
        var ultimoTerminado = await _db.IntentosPortalSat
            .Where(i => i.Id != intento.Id && i.UsoNavegador && i.TerminadoUtc != null)
            .OrderByDescending(i => i.TerminadoUtc)
            .Select(i => i.TerminadoUtc)
            .FirstOrDefaultAsync(ct);

        if (ultimoTerminado != null)
        {
            // Example: the last browser attempt ended at 10:00:00, the pause is 30 s and it is now
            // 10:00:12, so the wait is 18 s. Zero or negative means no wait.
            var faltante = ultimoTerminado.Value + _pausa - Ahora;
            if (faltante > TimeSpan.Zero)
                await _espera.EsperarAsync(faltante, ct);
        }

        // Set after the wait, so the next attempt measures its pause from this one's TerminadoUtc
        // once it finishes.
        intento.UsoNavegador = true;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Busca el intento por id, la empresa incluida, y solo si sigue en Pendiente o EnProceso.
    /// Regresa null si ya no aplica.
    /// </summary>
    public async Task<IntentoPortalSat?> CargarAsync(int intentoId, CancellationToken ct)
    {
        var intento = await _db.IntentosPortalSat
            .Include(i => i.Empresa)
            .FirstOrDefaultAsync(i => i.Id == intentoId, ct);

        // Any state other than Pendiente or EnProceso returns null, the same as a missing id.
        return intento == null || (intento.Estado != EstadoIntentoPortalSat.Pendiente && intento.Estado != EstadoIntentoPortalSat.EnProceso)
            ? null
            : intento;
    }

    public async Task MarcarEnProcesoAsync(IntentoPortalSat intento, CancellationToken ct)
    {
        intento.Estado = EstadoIntentoPortalSat.EnProceso;
        // IniciadoUtc restarts the EnProceso window used by Vivos and MarcarInterrumpidosAsync.
        intento.IniciadoUtc = Ahora;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Carga el intento y lo marca en proceso. Regresa null si ya no aplica.</summary>
    public async Task<IntentoPortalSat?> IniciarAsync(int intentoId, CancellationToken ct)
    {
        var intento = await CargarAsync(intentoId, ct);
        if (intento != null)
            await MarcarEnProcesoAsync(intento, ct);
        return intento;
    }

    /// <summary>
    /// Descifra la e.firma de la empresa (si falta o no abre, entrega <paramref name="fallo"/> con el
    /// motivo), espera la pausa del navegador, y corre <paramref name="descargar"/> con un tiempo
    /// límite y con <see cref="DiagnosticoIntento.Actual"/> apuntando a este intento.
    /// </summary>
    public async Task<TResultado> DescargarConEfirmaAsync<TResultado>(IntentoPortalSat intento, TimeSpan limite, Func<CredencialesEfirma, CancellationToken, Task<TResultado>> descargar, Func<int, string, TResultado> fallo, CancellationToken ct)
    {
        var empresa = intento.Empresa;
        if (empresa.CertificadoCer == null || empresa.LlavePrivadaKey == null || empresa.PasswordLlaveCifrada == null)
            return fallo(0, "La empresa no tiene la e.firma completa.");

        CredencialesEfirma credenciales;
        try
        {
            credenciales = new CredencialesEfirma(empresa.CertificadoCer, empresa.LlavePrivadaKey, _protector.Unprotect(empresa.PasswordLlaveCifrada));
        }
        catch (Exception)
        {
            // These failures return before the pause wait, so the attempt is never marked as
            // having used the browser.
            return fallo(0, "No se pudo descifrar la contraseña de la e.firma.");
        }
        await EsperarPausaYMarcarNavegadorAsync(intento, ct);

        // Linked source: the time limit cancels only cts, while ct still carries outside
        // cancellation. The filter below relies on this difference to report a timeout and let an
        // outside cancellation propagate.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limite);
        // The previous context is kept so nested or later work in the same flow gets it back in
        // the finally.
        var anterior = DiagnosticoIntento.Actual;
        DiagnosticoIntento.Actual = new DiagnosticoIntento.ContextoIntento(intento.Id, intento.TipoDocumento);
        try
        {
            return await descargar(credenciales, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return fallo(0, $"Tiempo agotado ({limite.TotalMinutes:0} min).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The password is masked before the text is stored. An empty password skips Replace,
            // because string.Replace throws on an empty oldValue.
            return fallo(0, string.IsNullOrEmpty(credenciales.Password) ? ex.Message : ex.Message.Replace(credenciales.Password, "***", StringComparison.Ordinal));
        }
        finally
        {
            // Siempre: así nada más que corra después en este mismo flujo queda atribuido a este intento.
            DiagnosticoIntento.Actual = anterior;
        }
    }

    /// <summary>
    /// Sets only TerminadoUtc and queues the log entry. It saves nothing and does not touch Estado,
    /// so the caller sets the state and calls SaveChanges.
    /// </summary>
    public void RegistrarResultado(IntentoPortalSat intento, DateTime ahora, bool exito, string mensajeLog)
    {
        intento.TerminadoUtc = ahora;
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora,
            EmpresaId = intento.EmpresaId,
            Tipo = TipoEvento.PortalSat,
            Exito = exito,
            Mensaje = Recortar(mensajeLog)
        });
        // El aviso de pendientes se recalcula para la empresa y los apartados que toca este tipo.
        _avisoPendientes?.Reevaluar(new[] { intento.EmpresaId }, FuentesDe(intento.TipoDocumento));
    }

    // Qué apartados del aviso de pendientes toca cada tipo de documento del portal.
    public static FuentePendientes FuentesDe(TipoDocumentoPortalSat tipo) => tipo switch
    {
        TipoDocumentoPortalSat.Constancia => FuentePendientes.Declaraciones | FuentePendientes.DocumentosVigentes,
        TipoDocumentoPortalSat.Opinion or TipoDocumentoPortalSat.OpinionImss => FuentePendientes.Opiniones | FuentePendientes.DocumentosVigentes,
        TipoDocumentoPortalSat.ContabilidadElectronica => FuentePendientes.ContabilidadElectronica,
        TipoDocumentoPortalSat.VisorSat => FuentePendientes.VisorSat,
        TipoDocumentoPortalSat.BuzonTributario => FuentePendientes.BuzonTributario,
        TipoDocumentoPortalSat.DeclaracionMensual => FuentePendientes.Declaraciones | FuentePendientes.IngresosDeclarados,
        _ => FuentePendientes.Declaraciones
    };

    public async Task MarcarFallidoInesperadoAsync(int intentoId, Exception ex, CancellationToken ct)
    {
        // Clearing drops whatever the failed run left tracked or half-modified, so the read below
        // comes from the database and SaveChanges writes only this change.
        _db.ChangeTracker.Clear();
        var intento = await _db.IntentosPortalSat.FirstOrDefaultAsync(i => i.Id == intentoId, ct);
        // Attempts that already reached a final state are left alone, so a late exception does not
        // overwrite their result.
        if (intento == null || (intento.Estado != EstadoIntentoPortalSat.Pendiente && intento.Estado != EstadoIntentoPortalSat.EnProceso))
            return;
        var mensaje = "Error inesperado: " + ex.Message;
        // Same 1000-character limit as Recortar.
        if (mensaje.Length > MaxMensaje) mensaje = mensaje[..MaxMensaje];
        var ahora = Ahora;
        intento.Estado = EstadoIntentoPortalSat.Fallido;
        intento.Mensaje = mensaje;
        intento.TerminadoUtc = ahora;
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = ahora,
            EmpresaId = intento.EmpresaId,
            Tipo = TipoEvento.PortalSat,
            Exito = false,
            Mensaje = mensaje
        });
        await _db.SaveChangesAsync(ct);
        _avisoPendientes?.Reevaluar(new[] { intento.EmpresaId }, FuentesDe(intento.TipoDocumento));
    }

    /// <summary>
    /// Marca como Fallido los intentos que llevan más del tiempo máximo en el mismo estado sin terminar — se quedaron
    /// colgados por la razón que sea (la app se cayó, la computadora se apagó, etc.).
    /// </summary>
    public async Task<int> MarcarInterrumpidosAsync(CancellationToken ct = default)
    {
        var ahora = Ahora;
        var limitePendiente = ahora - VidaPendiente;
        var limiteEnProceso = ahora - VidaEnProceso;
        // These conditions are the exact complement of those in Vivos. Change both together, or an
        // attempt could block new requests without ever being marked stuck, or the reverse.
        var colgados = await _db.IntentosPortalSat
            .Where(i =>
                (i.Estado == EstadoIntentoPortalSat.Pendiente && i.CreadoUtc <= limitePendiente) ||
                (i.Estado == EstadoIntentoPortalSat.EnProceso && (i.IniciadoUtc ?? i.CreadoUtc) <= limiteEnProceso))
            .ToListAsync(ct);
        // Stuck attempts get no log entry. The save runs only when something changed, and the
        // count is returned either way.
        foreach (var i in colgados)
        {
            i.Estado = EstadoIntentoPortalSat.Fallido;
            i.Mensaje = "Interrumpido";
            i.TerminadoUtc = ahora;
        }
        if (colgados.Count > 0)
            await _db.SaveChangesAsync(ct);
        return colgados.Count;
    }

    // Crea un intento en el estado dado, ya guardado, y regresa su id.
    public async Task<int> CrearIntentoAsync(int empresaId, TipoDocumentoPortalSat tipo, OrigenLote origen, EstadoIntentoPortalSat estado, CancellationToken ct, int? ejercicio = null, int? periodoDesde = null, int? periodoHasta = null, int? ejercicioDesde = null, int? usuarioId = null)
    {
        var ahora = Ahora;
        var intento = new IntentoPortalSat
        {
            EmpresaId = empresaId,
            TipoDocumento = tipo,
            Origen = origen,
            Estado = estado,
            CreadoUtc = ahora,
            IniciadoUtc = estado == EstadoIntentoPortalSat.EnProceso ? ahora : null,
            Ejercicio = ejercicio,
            PeriodoDesde = periodoDesde,
            PeriodoHasta = periodoHasta,
            EjercicioDesde = ejercicioDesde,
            SolicitadoPorUsuarioId = usuarioId
        };
        _db.IntentosPortalSat.Add(intento);
        await _db.SaveChangesAsync(ct);
        return intento.Id;
    }

    /// <summary>
    /// Por cada constancia u opinión (según <paramref name="tipo"/>) que bajó un intento de
    /// <see cref="OrigenLote.Ia"/> a nombre de un usuario, el nombre de ese usuario.
    /// </summary>
    public async Task<Dictionary<int, string>> PedidosClaudeAsync(TipoDocumentoPortalSat tipo, CancellationToken ct)
    {
        var filas = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => i.TipoDocumento == tipo && i.Origen == OrigenLote.Ia && i.SolicitadoPorUsuarioId != null)
            .Select(i => new { i.ConstanciaFiscalId, i.OpinionCumplimientoId, UsuarioId = i.SolicitadoPorUsuarioId })
            .ToListAsync(ct);
        if (filas.Count == 0)
            return new Dictionary<int, string>();
        // The ! is backed by the SolicitadoPorUsuarioId != null filter above. Duplicate ids are
        // removed in NombresUsuariosAsync.
        var nombres = await NombresUsuariosAsync(filas.Select(f => f.UsuarioId!.Value), ct);
        var pedidos = new Dictionary<int, string>();
        foreach (var f in filas)
        {
            var documentoId = tipo == TipoDocumentoPortalSat.Constancia ? f.ConstanciaFiscalId : f.OpinionCumplimientoId;
            // Rows without a document or whose user no longer exists are skipped. If two rows
            // point to the same document, the later one wins.
            if (documentoId != null && nombres.TryGetValue(f.UsuarioId!.Value, out var nombre))
                pedidos[documentoId.Value] = nombre;
        }
        return pedidos;
    }

    public async Task<Dictionary<int, string>> NombresUsuariosAsync(IEnumerable<int> ids, CancellationToken ct)
    {
        // Duplicates are removed first, and an empty list returns without querying.
        var lista = ids.Distinct().ToList();
        if (lista.Count == 0)
            return new Dictionary<int, string>();
        var filas = await _db.Usuarios.AsNoTracking()
            .Where(u => lista.Contains(u.Id))
            .Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos })
            .ToListAsync(ct);
        return filas.ToDictionary(u => u.Id, u => Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos));
    }

    /// <summary>
    /// Lo que se pinta en la columna «Solicitó» del historial: si el intento salió de la IA
    /// (<see cref="OrigenLote.Ia"/>) y a nombre de quién; el nombre queda en null si el usuario
    /// no se registró o ya no existe.
    /// </summary>
    public static (bool Robot, string? Usuario) SolicitanteDe(OrigenLote origen, int? usuarioId, IReadOnlyDictionary<int, string> nombres)
        => origen == OrigenLote.Ia
            ? (true, usuarioId != null && nombres.TryGetValue(usuarioId.Value, out var nombre) ? nombre : null)
            : (false, null);
}
