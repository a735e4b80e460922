using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

// Eliminar un cliente (empresa) con todos sus datos y archivos.
// Se dispara desde Hangfire (EliminacionEmpresaJob -> EjecutarAsync); el controlador no espera.
public sealed partial class ServicioEliminacionEmpresa
{
	private readonly AppDbContext _db;
    private readonly IBackgroundJobClient _jobs;
    private readonly System.TimeProvider _reloj;

    // Publicados para que el front y el job hablen el mismo idioma sin copiar la cadena a mano.
    public const string MensajeInterrumpida = "Se interrumpió (el sitio se reinició). No se borró nada.";
    public const string MensajeBorradoCompletado = "Se completó el borrado; revisa la carpeta del almacén";
    public const string MensajeEliminando = "La empresa se está eliminando; no se puede cambiar mientras tanto.";

    public static readonly TimeSpan DuracionMaximaTrabajo = TimeSpan.FromHours(6);
    /// <summary>
    /// A request older than this counts as abandoned. Example: one made at 08:00 UTC still counts
    /// as running at 20:00 (the check uses &gt;=) and counts as expired at 20:01.
    /// </summary>
    public static readonly TimeSpan DuracionMaximaSolicitud = TimeSpan.FromHours(12);

    public ServicioEliminacionEmpresa(AppDbContext db, IBackgroundJobClient jobs, System.TimeProvider? reloj = null)
    {
        _db = db;
        _jobs = jobs;
        _reloj = reloj ?? System.TimeProvider.System;
    }

    // Mayúsculas y sin espacios — así, lo que escribe el usuario y el RFC guardado se comparan
    // igual aunque la captura traiga espacios o minúsculas. Una sola definición para toda la cadena.
    public static string NormalizarRfc(string? rfc)
        => new string([.. (rfc ?? "").Where(c => !char.IsWhiteSpace(c))]).ToUpperInvariant();

    // Pide la eliminación comprobando que el RFC escrito es el de la empresa.
    // Devuelve la solicitud recién creada en estado Pendiente; si la cola rechaza el envío, la marca Fallida.
    public async Task<SolicitudEliminacionEmpresa> SolicitarAsync(int empresaId, string rfcEscrito, int usuarioId, CancellationToken ct = default)
    {
        var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == empresaId, ct)
            ?? throw new InvalidOperationException("No existe la empresa.");

        // La comparación se hace aunque la empresa ya esté inactiva.
        if (NormalizarRfc(rfcEscrito) != NormalizarRfc(empresa.Rfc))
            throw new InvalidOperationException("El RFC escrito no coincide con el de la empresa.");

        // Close this company's abandoned requests first. Otherwise an old Pendiente request left
        // by a restart would trigger the "already in progress" error below.
        await CerrarInterrumpidasAsync(empresaId, ct);

        if (await HaySolicitudActivaAsync(empresaId, ct))
            throw new InvalidOperationException("Ya hay una eliminación en curso para esta empresa.");

        // A non-null result is the reason the company cannot be deleted yet, and it is shown to
        // the user as the error text.
        var trabajoEnCurso = await MotivoTrabajoEnCursoAsync(empresaId, ct);
        if (trabajoEnCurso is not null)
            throw new InvalidOperationException(trabajoEnCurso);

        var solicitud = new SolicitudEliminacionEmpresa
        {
            EmpresaId = empresaId,
            Rfc = empresa.Rfc,
            SolicitadaUtc = _reloj.GetUtcNow().UtcDateTime,
            SolicitadaPorUsuarioId = usuarioId,
            Estado = EstadoEliminacionEmpresa.Pendiente,

            // Se guarda ANTES de cambiarlo: solo así una interrupción puede saber si hay que reactivar a la empresa.
            EmpresaActivaAntes = empresa.Activa
        };
        // The deactivation goes out in the same SaveChanges as the new request, so either both are
        // stored or neither is.
        empresa.Activa = false;

        _db.SolicitudesEliminacionEmpresa.Add(solicitud);
        await _db.SaveChangesAsync(ct);

        // Hangfire stores the call's arguments when it enqueues, so the job gets only this id and
        // reloads the request itself. Hangfire also supplies its own token in place of
        // CancellationToken.None.
        var id = solicitud.Id;
        try
        {
            _jobs.Enqueue<EliminacionEmpresaJob>(j => j.EjecutarAsync(id, CancellationToken.None));
        }
        catch
        {
            // Si no se pudo ni dar de alta el trabajo, no hay trabajo que recoja la solicitud:
            // se libera la empresa y se registra el estado Fallida.
            _db.ChangeTracker.Clear();
            // The tracker was cleared, so this reads the request back from the database.
            // CancellationToken.None lets the cleanup finish even if the caller's token was
            // cancelled.
            var recuperada = await _db.SolicitudesEliminacionEmpresa.FirstAsync(s => s.Id == id, CancellationToken.None);
            await CerrarAsync(recuperada, EstadoEliminacionEmpresa.Fallida, "No se pudo encolar la eliminación.", CancellationToken.None);
            // The request is already closed as Fallida when the original exception reaches the
            // caller.
            throw;
        }

        return solicitud;
    }

    /// <summary>
    /// This check has no expiry, unlike HayEliminacionVigenteAsync. The three active states must be
    /// the same here, there and in CerrarInterrumpidasAsync.
    /// </summary>
    public Task<bool> HaySolicitudActivaAsync(int empresaId, CancellationToken ct = default)
        => _db.SolicitudesEliminacionEmpresa.AnyAsync(s => s.EmpresaId == empresaId
            && (s.Estado == EstadoEliminacionEmpresa.Pendiente
                || s.Estado == EstadoEliminacionEmpresa.Respaldando
                || s.Estado == EstadoEliminacionEmpresa.Borrando), ct);

    // Lo mismo que HaySolicitudActivaAsync, pero con vencimiento: una solicitud cuyo trabajo se perdió
    // (se interrumpió y no se cerró) no debe bloquear la empresa para siempre. La fecha límite se calcula aquí
    // para que ninguna llamada pueda olvidarla.
    public static Task<bool> HayEliminacionVigenteAsync(AppDbContext db, int empresaId, DateTime ahoraUtc, CancellationToken ct = default)
    {
        var limite = ahoraUtc - DuracionMaximaSolicitud;
        return db.SolicitudesEliminacionEmpresa.AsNoTracking().AnyAsync(s => s.EmpresaId == empresaId && s.SolicitadaUtc >= limite && (s.Estado == EstadoEliminacionEmpresa.Pendiente || s.Estado == EstadoEliminacionEmpresa.Respaldando || s.Estado == EstadoEliminacionEmpresa.Borrando), ct);
    }

    // Cierra una solicitud y, si fracasó y la empresa estaba activa, la reactiva para no desconectarla del cliente.
    // El cambio de estado viaja en el mismo SaveChanges que la reactivación.
    public async Task CerrarAsync(SolicitudEliminacionEmpresa s, EstadoEliminacionEmpresa estado, string mensaje, CancellationToken ct)
    {
        s.Estado = estado;
        // A message longer than 500 characters is cut to its first 500.
        s.Mensaje = mensaje.Length <= 500 ? mensaje : mensaje[..500];
        s.TerminadaUtc = _reloj.GetUtcNow().UtcDateTime;

        // A Terminada request never reactivates the company, and neither does one where the
        // company was already inactive beforehand.
        if ((estado == EstadoEliminacionEmpresa.Fallida || estado == EstadoEliminacionEmpresa.Rechazada) && s.EmpresaActivaAntes)
        {
            var empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == s.EmpresaId, ct);
            // If the company no longer exists, only the request's new state is saved.
            if (empresa is not null) empresa.Activa = true;
        }

        await _db.SaveChangesAsync(ct);
    }

    // Deja marcadas como Fallida las solicitudes cuyo trabajo se perdió (el sitio se reinició a media eliminación).
    // Sin esto quedarían para siempre en Pendiente/Respaldando/Borrando y la empresa no se podría volver a borrar.
    // Por eso esto corre al pedirse una eliminación y también puede llamarse por separado.
    public Task CerrarInterrumpidasAsync(CancellationToken ct = default) => CerrarInterrumpidasAsync(null, ct);
    private async Task CerrarInterrumpidasAsync(int? empresaId, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        var limite = ahora - DuracionMaximaSolicitud;
        var candidatas = await _db.SolicitudesEliminacionEmpresa
            .Where(s => (empresaId == null || s.EmpresaId == empresaId)
                && (s.Estado == EstadoEliminacionEmpresa.Pendiente
                    || s.Estado == EstadoEliminacionEmpresa.Respaldando
                    || s.Estado == EstadoEliminacionEmpresa.Borrando))
            .ToListAsync(ct);

        foreach (var s in candidatas)
        {
            // Si la empresa ya no existe, el borrado sí terminó aunque no haya quedado anotado
            // (el último SaveChanges no llegó a salir). No hay nada que deshacer; se cierra como terminado.
            var existe = await _db.Empresas.AnyAsync(e => e.Id == s.EmpresaId, ct);
            // A missing company with the request still in Pendiente or Respaldando does not take
            // this path. It waits for the age check and closes as Fallida.
            if (!existe && s.Estado == EstadoEliminacionEmpresa.Borrando)
            {
                s.Estado = EstadoEliminacionEmpresa.Terminada;
                s.Mensaje = MensajeBorradoCompletado;
                s.TerminadaUtc = ahora;
                // Each request is saved as soon as it is handled, so one closed request persists
                // even if a later one fails.
                await _db.SaveChangesAsync(ct);
                continue;
            }

            // A request younger than the limit is left as it is, because its job may still be
            // running.
            if (s.SolicitadaUtc < limite)
                await CerrarAsync(s, EstadoEliminacionEmpresa.Fallida, MensajeInterrumpida, ct);
        }
    }
}
