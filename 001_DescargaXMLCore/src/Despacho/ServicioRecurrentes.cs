using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Despacho;

/// <summary>
/// Motor de los recurrentes. Guarda la definición y genera los
/// pendientes que están dentro de la anticipación.
/// No hay tarea de fondo — corre después de que alguien entra al panel,
/// que es cuando más sentido tiene tener al día la lista de pendientes.
/// </summary>
public sealed class ServicioRecurrentes
{
    public const int MaxAnticipacion = 60;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public ServicioRecurrentes(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Guarda una definición — nueva o editada. Al terminar genera lo que ya
    /// cae dentro de la anticipación para no tener que esperar a la siguiente
    /// visita al panel. El mensaje del resultado lo dice.
    /// </summary>
    public async Task<ResultadoDespacho> GuardarAsync(
        IReadOnlyCollection<int> permitidas,
        int? id,
        DatosRecurrente d,
        UsuarioAccion u,
        CancellationToken ct)
    {
        if (ServicioManuales.Validar(d.Titulo, d.Descripcion, DateOnly.MinValue, d.Severidad) is { } fTxt)
            return ResultadoDespacho.Error(fTxt);
        if (d.DiasAnticipacion is < 0 or > MaxAnticipacion)
            return ResultadoDespacho.Error($"La anticipación debe ser de 0 a {MaxAnticipacion} días.");

        RecurrenteDespacho r;
        if (id == null)
        {
            // Only new definitions take EmpresaId from d. On an edit the company is never changed.
            if (!permitidas.Contains(d.EmpresaId)
                || !await _db.Empresas.AnyAsync(e => e.Id == d.EmpresaId && e.Activa, ct))
                return ResultadoDespacho.Error("Empresa no válida.");
            r = new RecurrenteDespacho { EmpresaId = d.EmpresaId, CreadoUtc = Ahora, CreadoPorUsuarioId = u.Id };
        }
        else
        {
            var p = permitidas.ToList();
            // The filter on allowed companies makes another company's id read as not found.
            var existente = await _db.RecurrentesDespacho
                .FirstOrDefaultAsync(x => x.Id == id && p.Contains(x.EmpresaId), ct);
            if (existente == null)
                return ResultadoDespacho.Error("Ese recurrente ya no existe.");
            r = existente;
        }

        r.Titulo   = d.Titulo.Trim();
        r.Descripcion = string.IsNullOrWhiteSpace(d.Descripcion) ? null : d.Descripcion.Trim();
        r.Severidad = d.Severidad;
        r.Frecuencia = d.Frecuencia;
        // Fields the frequency does not use are nulled, so changing the frequency leaves no stale
        // day or month behind.
        r.DiaSemana = d.Frecuencia == FrecuenciaRecurrente.Semanal ? d.DiaSemana : null;
        r.Dia        = d.Frecuencia is FrecuenciaRecurrente.Semanal or FrecuenciaRecurrente.Quincenal
            ? null : d.Dia;
        r.MesInicio  = d.Frecuencia is FrecuenciaRecurrente.Bimestral or FrecuenciaRecurrente.Trimestral
                       or FrecuenciaRecurrente.Anual
            ? d.MesInicio : null;
        r.DiasAnticipacion = d.DiasAnticipacion;

        if (CalendarioRecurrente.Validar(r) is { } vError)
        {
            // On an edit, r is tracked and already holds the new values. Clearing the tracker
            // drops them, so a later SaveChanges on this context cannot store an invalid
            // definition.
            _db.ChangeTracker.Clear();
            return ResultadoDespacho.Error(vError);
        }

        if (id == null)
            _db.RecurrentesDespacho.Add(r);

        // This save has to come before generating. GenerarAsync reloads the definition from the
        // database by id, so a new one needs its Id and an edit needs its values stored.
        await _db.SaveChangesAsync(ct);

        // Genera lo que ya cae dentro de la anticipación sin esperar a la
        // siguiente visita al panel.
        var creados = await GenerarAsync(r.Id, ct);
        var msg = (id == null ? "Recurrente agregado." : "Recurrente guardado.")
                  + (creados switch { 1 => " Se creó 1 pendiente.", > 0 => $" Se crearon {creados} pendientes.", _ => "" });
        return new ResultadoDespacho(true, msg, r.Id);
    }

    public async Task<ResultadoDespacho> CambiarActivoAsync(IReadOnlyCollection<int> permitidas, int id, bool activo,
        CancellationToken ct)
    {
        var p = permitidas.ToList();
        var r = await _db.RecurrentesDespacho
            .FirstOrDefaultAsync(x => x.Id == id && p.Contains(x.EmpresaId), ct);
        if (r == null) return ResultadoDespacho.Error("Ese recurrente ya no existe.");

        r.Activo = activo;
        await _db.SaveChangesAsync(ct);

        // Activar vuelve a generar de una vez.
        if (activo) await GenerarAsync(id, ct);

        return new ResultadoDespacho(true, activo ? "Recurrente activado." : "Recurrente desactivado.", id);
    }

    /// <summary>
    /// Borra la definición y desvincula los pendientes que ya creó, que se
    /// quedan en la lista con el texto guardado. Borrarlos junto con la
    /// definición sería perder registro.
    /// </summary>
    public async Task<ResultadoDespacho> BorrarAsync(IReadOnlyCollection<int> permitidas, int id, CancellationToken ct)
    {
        var p = permitidas.ToList();
        var r = await _db.RecurrentesDespacho
            .FirstOrDefaultAsync(x => x.Id == id && p.Contains(x.EmpresaId), ct);
        if (r == null) return ResultadoDespacho.Error("Ese recurrente ya no existe.");

        // Unlinking and removing are committed in one SaveChanges, so the kept items never point
        // to a deleted definition.
        var generados = await _db.Pendientes.Where(x => x.RecurrenteId == id).ToListAsync(ct);
        foreach (var g in generados)
            g.RecurrenteId = null;

        _db.RecurrentesDespacho.Remove(r);
        await _db.SaveChangesAsync(ct);

        return new ResultadoDespacho(true, "Recurrente borrado. Los pendientes que ya había creado se conservan.", null);
    }

    /// <summary>
    /// Genera los pendientes de UN recurrente que estén dentro de la
    /// anticipación y todavía no existan, y regresa cuántos creó. Idempotente:
    /// si ya está el pendiente no lo toca, así que se puede llamar tantas veces
    /// como se quiera.
    /// </summary>
    public async Task<int> GenerarAsync(int recurrenteId, CancellationToken ct)
    {
        var r = await _db.RecurrentesDespacho.AsNoTracking()
            .Include(x => x.Empresa)
            .FirstOrDefaultAsync(x => x.Id == recurrenteId, ct);
        // A missing or inactive definition, or an inactive company, generates nothing.
        if (r is not { Activo: true, Empresa.Activa: true }) return 0;

        // The window uses the Mexico calendar day, while the timestamps use UTC.
        var hoy     = VentanaPendientes.HoyMexico(_reloj);
        // Example: with DiasAnticipacion 10, due dates are sought from today to today plus 10
        // days. With 0, only today is considered.
        var hasta   = hoy.AddDays(r.DiasAnticipacion);
        var fechas  = CalendarioRecurrente.Vencimientos(r, hoy, hasta)
            .ToDictionary(v => ClavePeriodo(r.Id, v));
        if (fechas.Count == 0) return 0;

        var lista   = fechas.Keys.ToList();
        var existentes = await _db.Pendientes.AsNoTracking()
            .Where(p => p.EmpresaId == r.EmpresaId
                        && p.Tipo == TipoPendiente.Manual
                        && lista.Contains(p.Clave!))
            .Select(p => p.Clave!)
            .ToListAsync(ct);

        int creados = 0;
        // Each pending item is saved on its own, so a collision on one key does not undo the ones
        // already created. existentes is only a snapshot, and the catch covers rows inserted after
        // it was read.
        foreach (var (clave, vence) in fechas.Where(c => !existentes.Contains(c.Key)))
        {
            var p = new PendienteCliente
            {
                EmpresaId  = r.EmpresaId,
                Tipo       = TipoPendiente.Manual,
                Clave      = clave,
                Titulo     = r.Titulo,
                Motivo     = r.Descripcion ?? "",
                Enlace     = "",
                Severidad  = r.Severidad,
                Vencimiento = vence,
                RecurrenteId = r.Id,
                Estado     = EstadoPendiente.Abierto,
                PrimeraVezUtc = Ahora,
                UltimaVezVistoUtc = Ahora,
                ResponsableId = r.Empresa.ResponsableId,
            };
            p.Actividades.Add(new ActividadPendiente
            {
                FechaUtc = Ahora, Tipo = TipoActividadPendiente.Creado,
                Texto = TextoPendiente.Recortar(
                    $"Creado por el recurrente «{r.Titulo}» ({CalendarioRecurrente.Describir(r)}).", 2000)
            });
            _db.Pendientes.Add(p);

            try
            {
                await _db.SaveChangesAsync(ct);
                creados++;
            }
            catch (DbUpdateException e)
            {
                // Otra corrida (dos personas abriendo el panel al mismo tiempo)
                // ganó esta carrera: si el pendiente ya existe se deja como está.
                _db.ChangeTracker.Clear();
                // The failed entity would stay Added after the clear. Rethrow unless the error is
                // a unique-index violation and the row with this key now exists, which means a
                // concurrent run created it.
                if (!DescargaXML.Core.Datos.ErroresBase.EsIndiceUnico(e)
                    || !await _db.Pendientes.AnyAsync(x => x.EmpresaId == r.EmpresaId
                        && x.Tipo == TipoPendiente.Manual && x.Clave == clave, ct))
                    throw;
            }
        }

        return creados;
    }

    public async Task<IReadOnlyList<RecurrenteVista>> ListarAsync(int empresaId, CancellationToken ct)
    {
        var hoy = VentanaPendientes.HoyMexico(_reloj);
        var rows = await _db.RecurrentesDespacho.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId)
            .OrderBy(r => r.Titulo).ThenBy(r => r.Id)
            .ToListAsync(ct);

        return rows.Select(r => new RecurrenteVista(
            r.Id, r.Titulo, r.Descripcion, r.Severidad, r.Frecuencia,
            r.DiaSemana, r.Dia, r.MesInicio, r.DiasAnticipacion, r.Activo,
            CalendarioRecurrente.Describir(r),
            r.Activo ? CalendarioRecurrente.Siguiente(r, hoy) : null)).ToList();
    }

    /// <summary>
    /// Clave de un periodo concreto: incluye la fecha exacta del vencimiento y
    /// no solo el año. Así un trimestral no se confunde con los demás del mismo
    /// año y la unicidad de la base alcanza para no duplicar.
    /// </summary>
    public static string ClavePeriodo(int recurrenteId, DateOnly vence) =>
        $"Rec-{recurrenteId}-{vence:yyyyMMdd}";
}
