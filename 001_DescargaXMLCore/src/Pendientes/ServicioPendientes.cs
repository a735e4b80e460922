using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Mantiene y atiende los pendientes de un cliente: evalúa las fuentes, reconcilia lo detectado con
/// lo guardado y aplica las acciones de los usuarios.
/// </summary>
public sealed class ServicioPendientes
{
    /// <summary>Lo que se responde cuando el pendiente cambió antes de poder aplicar la acción.</summary>
    public const string YaCambio = "Este pendiente ya cambió.";
    /// <summary>Lo que se guarda de un texto libre (comentario, nota, motivo…).</summary>
    private const int MaxTexto = 2000;

    /// <summary>Cuántos pendientes se pueden cambiar de una sola vez.</summary>
    public const int MaximoMasivo = 500;

    /// <summary>Lo que se avisa cuando la persona a quien se reasigna no existe o está inactiva.</summary>
    public const string DestinoNoValido = "Ese usuario ya no existe o está inactivo.";

    private readonly AppDbContext _db;
    /// <summary>Por orden de <see cref="FuentePendientes"/>, que coincide con el de despacho.</summary>
    private readonly IReadOnlyList<IFuentePendientes> _fuentes;
    private readonly TimeProvider _reloj;

    public ServicioPendientes(
        AppDbContext db, IEnumerable<IFuentePendientes> fuentes, TimeProvider reloj)
    {
        _db = db;
        // Sources run in ascending order of their numeric flag value, whatever order the container
        // supplies them in. This keeps the evaluation order fixed from run to run.
        _fuentes = fuentes.OrderBy(f => (int)f.Fuente).ToList();
        _reloj = reloj;
    }

    /// <summary>La hora UTC actual según el reloj inyectado.</summary>
    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    // ================================================================ evaluación
    // Cada fuente va en su propia transacción: si una falla, el resto se guarda igual.

    public async Task EvaluarAsync(int empresaId, FuentePendientes fuentes, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
        if (empresa is null || !empresa.Activa) return; // empresa inexistente o inactiva: nada que evaluar
        // Computed once so that every source in this run sees the same day, even if the run
        // crosses midnight.
        var hoy = VentanaPendientes.HoyMexico(_reloj);

        // Antes de evaluar se completan los responsables de los pendientes. Va aparte de las fuentes:
        // si falla, se registra y las fuentes se evalúan igual.
        try { await ResponsablesPendientes.CompletarAsync(_db, empresa.Id, Ahora, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Anything the failed step left tracked would otherwise be written by the next
            // SaveChanges, including this log entry's own save.
            _db.ChangeTracker.Clear(); // lo del fallo no llega a la siguiente fuente
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = Ahora, EmpresaId = empresa.Id, Tipo = TipoEvento.Pendientes, Exito = false,
                Mensaje = TextoPendiente.Recortar(
                    $"Pendientes (responsables) de {empresa.Rfc}: {ex.Message}", 4000),
            });
            await _db.SaveChangesAsync(ct);
        }

        // Only the sources whose flag is set in the requested mask are evaluated. A mask with no
        // known flags evaluates nothing.
        foreach (var fuente in _fuentes.Where(f => fuentes.HasFlag(f.Fuente)))
        {
            _db.ChangeTracker.Clear(); // lo del fallo no llega a la siguiente fuente
            try
            {
                var detectados = await fuente.DetectarAsync(empresa, hoy, ct);
                await GuardarAsync(empresa.Id, fuente.Fuente, detectados, hoy, empresa.ResponsableId, ct);
                await RegistrarEvaluacionAsync(empresa.Id, fuente.Fuente, true, null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _db.ChangeTracker.Clear();
                // The evaluation record keeps a 1000-character message, while the log entry below
                // keeps up to 4000 characters with the source and RFC prefixed.
                var mensaje = TextoPendiente.Recortar(ex.Message, 1000);
                _db.Logs.Add(new LogEvento
                {
                    TimestampUtc = Ahora, EmpresaId = empresa.Id, Tipo = TipoEvento.Pendientes, Exito = false,
                    Mensaje = TextoPendiente.Recortar($"Pendientes ({fuente.Fuente}) de {empresa.Rfc}: {ex.Message}", 4000),
                });
                await _db.SaveChangesAsync(ct);
                // The failure is also recorded on the per-source evaluation row.
                // RegistrarEvaluacionAsync clears the tracker itself before reading.
                await RegistrarEvaluacionAsync(empresa.Id, fuente.Fuente, false, mensaje, ct);
            }
        }
    }

    /// <summary>Lo detectado y el estado de cada pendiente se guardan juntos: los estados corregidos
    /// y los pendientes nuevos van en la misma transacción.</summary>
    private async Task GuardarAsync(
        int empresaId, FuentePendientes fuente, IReadOnlyList<PendienteDetectado> detectados,
        DateOnly hoy, int? responsableId, CancellationToken ct)
    {
        // Los pendientes no cerrados de los tipos de esta fuente, desde el primer ejercicio de la
        // ventana (ver VentanaPendientes.PrimerEjercicio).
        var tipos = MapaFuentes.TiposDe(fuente);
        var primerEjercicio = VentanaPendientes.PrimerEjercicio(hoy);
        // Rows with no Ejercicio are always loaded, whatever the window. Closed rows are never
        // reconciled again.
        var actuales = await _db.Pendientes
            .Where(p => p.EmpresaId == empresaId && tipos.Contains(p.Tipo)
                && p.Estado != EstadoPendiente.Cerrado
                && (p.Ejercicio == null || p.Ejercicio >= primerEjercicio))
            .ToListAsync(ct);

        // Detected items of types that belong to another source are dropped, so one source cannot
        // open or correct another source's items. The rows in actuales are tracked, so whatever
        // state changes the reconciler makes to them are saved by the first SaveChanges below.
        var nuevos = ReconciliadorPendientes.Reconciliar(
            empresaId, detectados.Where(d => tipos.Contains(d.Tipo)).ToList(), actuales, Ahora,
            responsableId);

        // If either save throws, disposing without a commit rolls back both. The corrected states
        // and the new items are never left half-written.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            await _db.SaveChangesAsync(ct);      // los estados ya corregidos
            _db.Pendientes.AddRange(nuevos);
            await _db.SaveChangesAsync(ct);      // los pendientes nuevos
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    private async Task RegistrarEvaluacionAsync(
        int empresaId, FuentePendientes fuente, bool exito, string? mensaje, CancellationToken ct)
    {
        // Se lee fresca: no se arrastra nada de lo que haya quedado en el contexto.
        _db.ChangeTracker.Clear();
        // There is one evaluation row per company and source. It is created on first use and
        // overwritten on every later run.
        var evaluacion = await _db.EvaluacionesPendientes
            .FirstOrDefaultAsync(e => e.EmpresaId == empresaId && e.Fuente == fuente, ct);
        if (evaluacion is null)
        {
            evaluacion = new EvaluacionPendientes { EmpresaId = empresaId, Fuente = fuente };
            _db.EvaluacionesPendientes.Add(evaluacion);
        }
        evaluacion.UltimaUtc = Ahora;
        evaluacion.Exito = exito;
        evaluacion.Mensaje = mensaje;
        await _db.SaveChangesAsync(ct);
    }

    // ================================================================ acciones masivas

    /// <summary>
    /// Aplica la <paramref name="accion"/> a todos los <paramref name="pendienteIds"/> seleccionados,
    /// de un jalón: una nota en la bitácora de cada uno. Solo alcanza pendientes de
    /// <paramref name="empresasPermitidas"/>.
    /// </summary>
    public async Task<ResultadoMasivo> AplicarMasivoAsync(
        IReadOnlyCollection<int> empresasPermitidas, IReadOnlyCollection<int> pendienteIds,
        AccionPendiente accion, UsuarioAccion usuario, string? texto, DateOnly? hasta,
        CancellationToken ct, OrigenActividad origen = OrigenActividad.Web)
    {
        // The limit below is checked after removing duplicates. For example, 600 ids with 100
        // repeats count as 500 and are accepted.
        var ids = pendienteIds.Distinct().ToList(); // mismo pendiente dos veces no se cuenta dos veces
        if (ids.Count == 0) return new(false, 0, 0, "No seleccionaste ningún pendiente.");
        if (ids.Count > MaximoMasivo)
            return new(false, 0, ids.Count, $"Selecciona como máximo {MaximoMasivo} pendientes.");

        var motivo = Validar(accion, texto, hasta, true);
        if (motivo is not null) return new(false, 0, ids.Count, motivo);

        var permitidas = empresasPermitidas.ToList();
        // Ids that don't exist or belong to a company outside empresasPermitidas are simply not
        // loaded. They end up in the omitted count, the same as rows whose state no longer allows
        // the action.
        var filas = await _db.Pendientes
            .Where(p => ids.Contains(p.Id) && permitidas.Contains(p.EmpresaId))
            .ToListAsync(ct);
        // Solo se cambian los que admiten la acción en su estado; el resto queda en el conteo de
        // «ya cambiaron».
        var aplicables = filas.Where(p => Permitido(accion, p)).ToList();
        foreach (var p in aplicables)
        {
            Cambiar(accion, p, usuario, hasta);
            p.Actividades.Add(Actividad(usuario, TipoActividad(accion), TextoActividad(accion, texto, hasta), origen));
        }
        // A single SaveChanges covers every state change and activity entry, so on failure none of
        // them is stored.
        await _db.SaveChangesAsync(ct);

        // Example: 10 distinct ids, 8 rows loaded and 6 applicable give 6 applied and 4 omitted.
        var omitidos = ids.Count - aplicables.Count;
        if (aplicables.Count == 0)
            return new(false, 0, omitidos, "Ninguno de los pendientes seleccionados se pudo cambiar: ya habían cambiado.");
        return new(true, aplicables.Count, omitidos,
            MensajeMasivo(accion, aplicables.Count, hasta) + omitidos switch
            {
                1 => " 1 ya había cambiado y se omitió.",
                0 => "",
                var n => $" {n} ya habían cambiado y se omitieron.",
            });
    }

    /// <summary>
    /// Reasigna de un jalón los <paramref name="pendienteIds"/> seleccionados a la MISMA persona
    /// (<paramref name="nuevoResponsableId"/>). Los pendientes de empresas que esa persona no ve no
    /// se reasignan y se cuentan aparte en el mensaje.
    /// </summary>
    public async Task<ResultadoMasivo> ReasignarAsync(
        IReadOnlyCollection<int> empresasPermitidas, IReadOnlyCollection<int> pendienteIds,
        int? nuevoResponsableId, UsuarioAccion usuario, string? nota, CancellationToken ct)
    {
        return (await ReasignarInternoAsync(
            empresasPermitidas, pendienteIds, nuevoResponsableId, usuario, nota, ct)).Resultado;
    }

    /// <summary>
    /// <see cref="ReasignarAsync"/> de un pendiente: si no se encontró ese pendiente abierto, se
    /// responde «ya cambió».
    /// </summary>
    public async Task<ResultadoAccion> ReasignarUnoAsync(
        int empresaId, int pendienteId, int? nuevoResponsableId, UsuarioAccion usuario,
        string? nota, CancellationToken ct)
    {
        var (resultado, filas) = await ReasignarInternoAsync(
            new[] { empresaId }, new[] { pendienteId }, nuevoResponsableId, usuario, nota, ct);
        // No loaded row becomes «ya cambió». The exceptions are an invalid target and a missing
        // target, which keep their own messages.
        return filas == 0 && resultado.Mensaje != DestinoNoValido && nuevoResponsableId is not null
            ? new(false, YaCambio)
            : new(resultado.Ok, resultado.Mensaje);
    }

    /// <summary>El resultado y cuántas filas coincidieron con el filtro: con eso
    /// <see cref="ReasignarUnoAsync"/> distingue un pendiente que ya cambió.</summary>
    private async Task<(ResultadoMasivo Resultado, int Filas)> ReasignarInternoAsync(
        IReadOnlyCollection<int> empresasPermitidas, IReadOnlyCollection<int> pendienteIds,
        int? nuevoResponsableId, UsuarioAccion usuario, string? nota, CancellationToken ct)
    {
        var ids = pendienteIds.Distinct().ToList();
        if (ids.Count == 0) return (new(false, 0, 0, "No seleccionaste ningún pendiente."), 0);
        if (ids.Count > MaximoMasivo)
            return (new(false, 0, ids.Count, $"Selecciona como máximo {MaximoMasivo} pendientes."), 0);
        // Besides rejecting null, the pattern binds the non-null value as responsableId for the
        // rest of the method.
        if (nuevoResponsableId is not { } responsableId)
            return (new(false, 0, ids.Count, "Elige a quién se reasigna."), 0);

        // Qué empresas ve la persona que recibe los pendientes. Una persona inexistente o ya dada de
        // baja no recibe nada.
        var visibilidad = await DescargaXML.Core.Acceso.ReglaVisibilidad.CalcularAsync(_db, responsableId, ct);
        // No visibility result means the target user doesn't exist or is inactive. Nothing is
        // loaded or changed in that case.
        if (visibilidad is not var (rolDestino, visiblesDestino))
            return (new(false, 0, ids.Count, DestinoNoValido), 0);

        var permitidas = empresasPermitidas.ToList();
        // Only closed rows are excluded here. Unlike the other bulk actions, items resolved by a
        // user can still be reassigned.
        var filas = await _db.Pendientes
            .Where(p => ids.Contains(p.Id) && permitidas.Contains(p.EmpresaId) && p.Estado != EstadoPendiente.Cerrado)
            .ToListAsync(ct);
        // Solo se le entregan pendientes de empresas que la persona ve.
        var aplicables = filas.Where(p => visiblesDestino.Contains(p.EmpresaId)).ToList();
        // Example: 10 ids, 8 rows loaded, 6 in companies the target sees. That gives noVisibles =
        // 2 and faltan = 2.
        var noVisibles = filas.Count - aplicables.Count;
        var faltan = ids.Count - filas.Count;
        var nombres = await ResponsablesPendientes.NombresAsync(_db, new int?[] { responsableId }, ct);
        // Falls back to "#id" when no name is found, so the messages always name someone.
        var nombre = nombres.GetValueOrDefault(responsableId) ?? $"#{responsableId}";
        if (aplicables.Count == 0)
        {
            var motivo = filas.Count > 0
                ? $"Ninguno se reasignó: {nombre} no ve esas empresas."
                : "Ninguno de los pendientes seleccionados se pudo cambiar: ya habían cambiado.";
            // Filas is returned even on failure so that ReasignarUnoAsync can tell "not visible"
            // from "already changed".
            return (new(false, 0, ids.Count, motivo), filas.Count);
        }

        var cambiados = await ResponsablesPendientes.AplicarAsync(
            _db, aplicables, responsableId, usuario, nota, Ahora, ct);
        // When every applicable row already had this person, there is nothing to save.
        if (cambiados > 0) await _db.SaveChangesAsync(ct);

        var mensaje = cambiados == 0
            ? $"Ya los tenía {nombre}."
            : cambiados == 1
                ? $"Se reasignó 1 pendiente a {nombre}."
                : $"Se reasignaron {cambiados} pendientes a {nombre}.";
        if (noVisibles > 0)
            mensaje += noVisibles == 1
                ? $" 1 no se reasignó porque {nombre} no ve esa empresa."
                : $" {noVisibles} no se reasignaron porque {nombre} no ve esa empresa.";
        if (faltan > 0)
            mensaje += faltan == 1 ? " 1 ya había cambiado y se omitió." : $" {faltan} ya habían cambiado y se omitieron.";
        // The omitted count covers rows already assigned to this person, rows not visible to them
        // and rows not loaded. Example: 10 ids, 6 applicable, 4 changed gives 6 omitted.
        return (new(true, cambiados, ids.Count - cambiados, mensaje), filas.Count);
    }

    /// <summary>Mismas reglas para la acción suelta y la masiva (comentar al menos una línea, una nota
    /// para resolver); solo cambia el mensaje de resolver, en singular o plural.</summary>
    private string? Validar(AccionPendiente accion, string? texto, DateOnly? hasta, bool masivo) => accion switch
    {
        AccionPendiente.Comentar when string.IsNullOrWhiteSpace(texto) => "Escribe el comentario.",
        AccionPendiente.Resolver when string.IsNullOrWhiteSpace(texto) =>
            masivo ? "Escribe una nota para resolverlos." : "Escribe una nota para resolverlo.",
        AccionPendiente.Posponer when hasta is not { } f || f <= VentanaPendientes.HoyMexico(_reloj)
            => "La fecha debe ser posterior a hoy.",
        _ => null,
    };

    /// <summary>
    /// Comments are accepted in any state, closed included. Every other action requires a specific
    /// state, and unknown actions are never allowed.
    /// </summary>
    private static bool Permitido(AccionPendiente accion, PendienteCliente p) => accion switch
    {
        AccionPendiente.Comentar => true,
        AccionPendiente.Posponer or AccionPendiente.Resolver => p.Estado == EstadoPendiente.Abierto,
        AccionPendiente.QuitarAplazamiento => p.Estado == EstadoPendiente.Abierto && p.PospuestoHasta is not null,
        AccionPendiente.Reabrir => p.Estado == EstadoPendiente.ResueltoPorUsuario,
        _ => false,
    };

    /// <summary>
    /// Comentar changes no field, so only the activity entry is added. Reabrir leaves
    /// PospuestoHasta untouched, since resolving already cleared it.
    /// </summary>
    private void Cambiar(AccionPendiente accion, PendienteCliente p, UsuarioAccion usuario, DateOnly? hasta)
    {
        switch (accion)
        {
            case AccionPendiente.Posponer: p.PospuestoHasta = hasta; break;
            case AccionPendiente.QuitarAplazamiento: p.PospuestoHasta = null; break;
            case AccionPendiente.Resolver:
                p.Estado = EstadoPendiente.ResueltoPorUsuario;
                p.ResueltoPorUsuarioId = usuario.Id;
                p.ResueltoUtc = Ahora;
                // Evita que quede un estado contradictorio de «pospuesto» y «resuelto».
                p.PospuestoHasta = null;
                break;
            case AccionPendiente.Reabrir:
                p.Estado = EstadoPendiente.Abierto;
                p.ResueltoPorUsuarioId = null;
                p.ResueltoUtc = null;
                break;
        }
    }

    private static TipoActividadPendiente TipoActividad(AccionPendiente accion) => accion switch
    {
        AccionPendiente.Comentar => TipoActividadPendiente.Comentario,
        AccionPendiente.Posponer => TipoActividadPendiente.Pospuesto,
        AccionPendiente.QuitarAplazamiento => TipoActividadPendiente.AplazamientoQuitado,
        AccionPendiente.Resolver => TipoActividadPendiente.ResueltoPorUsuario,
        _ => TipoActividadPendiente.Reabierto,
    };

    /// <summary>
    /// The null-forgiving operator on texto relies on Validar having already rejected a blank text
    /// for Comentar and Resolver. Reabrir falls back to a fixed text when no note is given.
    /// </summary>
    private static string TextoActividad(AccionPendiente accion, string? texto, DateOnly? hasta) => accion switch
    {
        AccionPendiente.Comentar or AccionPendiente.Resolver => texto!.Trim(),
        AccionPendiente.Posponer => $"Pospuesto hasta el {hasta:dd/MM/yyyy}."
            + (string.IsNullOrWhiteSpace(texto) ? "" : " " + texto.Trim()),
        AccionPendiente.QuitarAplazamiento => "Se quitó el aplazamiento.",
        _ => string.IsNullOrWhiteSpace(texto) ? "Reabierto." : texto!.Trim(),
    };

    private static string MensajeMasivo(AccionPendiente accion, int n, DateOnly? hasta)
    {
        var pendientes = n == 1 ? "1 pendiente" : $"{n} pendientes";
        return accion switch
        {
            AccionPendiente.Comentar => (n == 1 ? "Se comentó 1 pendiente." : "Se comentaron " + pendientes + "."),
            AccionPendiente.Posponer => (n == 1 ? "Se pospuso 1 pendiente" : "Se pospusieron " + pendientes) + $" hasta el {hasta:dd/MM/yyyy}.",
            AccionPendiente.QuitarAplazamiento => "Se quitó el aplazamiento a " + pendientes + ".",
            AccionPendiente.Resolver => (n == 1 ? "Se resolvió 1 pendiente." : "Se resolvieron " + pendientes + "."),
            _ => (n == 1 ? "Se reabrió 1 pendiente." : "Se reabrieron " + pendientes + "."),
        };
    }

    /// <summary>
    /// Aplica la <paramref name="accion"/> a nombre del usuario. Siempre se condiciona al estado del
    /// pendiente leído: si otro usuario lo cambió antes, la acción se rechaza y se informa.
    /// </summary>
    private async Task<ResultadoAccion> UnoAsync(
        int empresaId, int pendienteId, AccionPendiente accion,
        UsuarioAccion usuario, string? texto, DateOnly? hasta, string? mensajeOk, CancellationToken ct,
        OrigenActividad origen = OrigenActividad.Web)
    {
        // Validated here with the singular wording first. The bulk call validates again, but by
        // then the input has passed, so its plural message never reaches a single action.
        var motivo = Validar(accion, texto, hasta, false);
        if (motivo is not null) return new(false, motivo);

        var resultado = await AplicarMasivoAsync(
            new[] { empresaId }, new[] { pendienteId }, accion, usuario, texto, hasta, ct, origen);
        // Any result other than exactly one row applied is reported as «ya cambió». This includes
        // an id that doesn't exist or belongs to another company.
        return resultado.Aplicados == 1
            ? new(true, mensajeOk)
            : new(false, YaCambio);
    }

    /// <summary>El <paramref name="origen"/> es con el que queda registrada la actividad en la
    /// bitácora.</summary>
    public Task<ResultadoAccion> ComentarAsync(int empresaId, int pendienteId, UsuarioAccion usuario,
        string texto, CancellationToken ct, OrigenActividad origen = OrigenActividad.Web) =>
        UnoAsync(empresaId, pendienteId, AccionPendiente.Comentar, usuario, texto, null, "Comentario agregado.", ct, origen);

    /// <summary>
    /// The empty success message for a null date is never shown, because Validar rejects a missing
    /// or non-future date first.
    /// </summary>
    public Task<ResultadoAccion> PosponerAsync(
        int empresaId, int pendienteId, UsuarioAccion usuario, DateOnly? hasta, string? nota,
        CancellationToken ct, OrigenActividad origen = OrigenActividad.Web) =>
        UnoAsync(empresaId, pendienteId, AccionPendiente.Posponer, usuario, nota, hasta,
            hasta is { } f ? $"Pospuesto hasta el {f:dd/MM/yyyy}." : "", ct, origen);

    /// <summary>
    /// Vuelve a mostrar un pendiente que estaba pospuesto: se borra <c>PospuestoHasta</c>.
    /// </summary>
    public Task<ResultadoAccion> QuitarAplazamientoAsync(
        int empresaId, int pendienteId, UsuarioAccion usuario, CancellationToken ct) =>
        UnoAsync(empresaId, pendienteId, AccionPendiente.QuitarAplazamiento, usuario, null, null, "Ya no está pospuesto.", ct);

    public Task<ResultadoAccion> ResolverAsync(int empresaId, int pendienteId, UsuarioAccion usuario,
        string? nota, CancellationToken ct, OrigenActividad origen = OrigenActividad.Web) =>
        UnoAsync(empresaId, pendienteId, AccionPendiente.Resolver, usuario, nota, null, "Pendiente resuelto.", ct, origen);

    public Task<ResultadoAccion> ReabrirAsync(int empresaId, int pendienteId, UsuarioAccion usuario,
        string? nota, CancellationToken ct) =>
        UnoAsync(empresaId, pendienteId, AccionPendiente.Reabrir, usuario, nota, null, "Pendiente reabierto.", ct);

    /// <summary>
    /// The user name is cut to 100 characters and the text to MaxTexto, so long input is shortened
    /// rather than rejected.
    /// </summary>
    private ActividadPendiente Actividad(
        UsuarioAccion usuario, TipoActividadPendiente tipo, string texto, OrigenActividad origen) =>
        new()
        {
            FechaUtc = Ahora,
            UsuarioId = usuario.Id,
            NombreUsuario = TextoPendiente.Recortar(usuario.Nombre, 100),
            Tipo = tipo,
            Texto = TextoPendiente.Recortar(texto, MaxTexto),
            Origen = origen,
        };
}
