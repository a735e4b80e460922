/*
 * Captures, edits and deletes the hours logged against a pendiente, and returns plain
 * ResultadoDespacho results rather than HTTP responses. Each query is limited to the permitted
 * company ids, so a pendiente or capture outside that list looks the same as one that is missing.
 * Capturing, editing and deleting each validate the request, change HoraPendiente rows and add an
 * ActividadPendiente describing the change. Both are committed in a single SaveChangesAsync. Edits
 * and deletes only apply to captures whose UsuarioId is the acting user's.
 */
using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Despacho;

/// <summary>Resultado de capturar/editar/borrar horas: sin HTTP, para la web y el movil.</summary>
public sealed record ResultadoDespacho(bool Ok, string Mensaje, int? Id = null)
{
    /// <summary>
    /// Failures never carry an Id.
    /// </summary>
    public static ResultadoDespacho Error(string mensaje) => new(false, mensaje);
}

/// <summary>Lo que viene en el formulario; la fecha es null cuando quedo mal escrita.</summary>
public sealed record DatosHora(DateOnly? Fecha, decimal? Horas, string? Nota);

/// <summary>Una captura ya dada de alta, lista para los 3 puntos.</summary>
public sealed record HoraVista(int Id, DateOnly Fecha, decimal Horas, string? Nota, string NombreUsuario, bool EsMia);

/// <summary>Las horas de un pendiente mas su total: lo que pinta la ficha.</summary>
public sealed record HorasDePendiente(decimal Total, IReadOnlyList<HoraVista> Capturas);

/// <summary>
/// Quien anda y cuanto del soporte se le va. Las capturas de otros no se tocan.
/// El tiempo llega del reloj para poder ponerle cuerda.
/// </summary>
public sealed class ServicioHoras(AppDbContext db, TimeProvider reloj)
{
    /// <summary>
    /// This is the single UTC timestamp used for CreadoUtc, ModificadoUtc and FechaUtc, and it
    /// comes from the injected clock.
    /// </summary>
    private DateTime Ahora => reloj.GetUtcNow().UtcDateTime;

    /// <summary>Pinta las horas con centesimas y h: 1.25 es "1.25 h".</summary>
    public static string Formato(decimal horas) => horas.ToString("0.00", CultureInfo.InvariantCulture) + " h";

    public const int MaxNota = 300;

    public const string SoloPropias = "Solo puedes cambiar las horas que capturaste tú.";

    public const string NoExiste = "Esa captura ya no existe.";

    /// <summary>Lo que pinta la ficha; null si el pendiente no se le mostro a esta persona.</summary>
    public async Task<HorasDePendiente?> DePendienteAsync(IReadOnlyCollection<int> permitidas, int pendienteId, int? usuarioId, CancellationToken ct)
    {
        var lista = permitidas.ToList();
        // Returns null both when the pendiente is missing and when its company is not permitted,
        // and callers cannot tell the two apart.
        if (!await db.Pendientes.AnyAsync(p => p.Id == pendienteId && lista.Contains(p.EmpresaId), ct))
        {
            return null;
        }

        var horas = await db.HorasPendiente.AsNoTracking().Where(h => h.PendienteClienteId == pendienteId)
            .ToListAsync(ct);
        // Newest date comes first, and captures on the same date fall back to the higher Id first.
        // EsMia is only true when a usuarioId is given and matches, so an anonymous viewer owns
        // nothing.
        var capturas = horas
            .OrderByDescending(h => h.Fecha)
            .ThenByDescending(h => h.Id)
            .Select(h => new HoraVista(h.Id, h.Fecha, h.Horas, h.Nota, h.NombreUsuario, usuarioId is { } id && h.UsuarioId == id))
            .ToList();
        // The total sums every capture, not only the viewer's. For example, 1.25 and 0.5 give
        // 1.75, and an empty list gives 0.
        return new HorasDePendiente(horas.Sum(h => h.Horas), capturas);
    }

    /// <summary>
    /// A blank or whitespace-only note is stored as null, and any other note is trimmed.
    /// </summary>
    private static string? Nota(string? nota) => string.IsNullOrWhiteSpace(nota) ? null : nota.Trim();

    /// <summary>
    /// Returns the first failing check's message, or null when everything passes. The check order
    /// decides which message the user sees.
    /// </summary>
    private string? Validar(DatosHora d, UsuarioAccion u)
    {
        if (u.Id is null)
        {
            return "Tu sesión no tiene usuario; vuelve a entrar.";
        }

        if (d.Fecha is not { } fecha)
        {
            return "Indica la fecha.";
        }

        // The upper bound is today's date in Mexico from VentanaPendientes.HoyMexico, not today's
        // UTC date.
        if (fecha > VentanaPendientes.HoyMexico(reloj))
        {
            return "La fecha no puede ser futura.";
        }

        // The quarter-hour rule multiplies by 4 and requires a whole number: 1.25 gives 5.00 and
        // passes, while 1.3 gives 5.2 and is rejected.
        if (d.Horas is not { } horas || horas < 0.25m || horas > 24m || horas * 4 != decimal.Truncate(horas * 4))
        {
            return "Las horas van de 0.25 a 24, en cuartos de hora (0.25, 0.5, 0.75…).";
        }

        // Length is measured after trimming, so padding does not count and exactly 300 characters
        // is accepted.
        return d.Nota?.Trim().Length > MaxNota ? $"La nota admite como máximo {MaxNota} caracteres." : null;
    }

    /// <summary>
    /// For example, 1.5 hours with the note "x" becomes "1.50 h el dd/MM/yyyy: x", and with no note
    /// the colon part is dropped.
    /// </summary>
    private static string Describir(DateOnly fecha, decimal horas, string? nota)
        => $"{Formato(horas)} el {fecha:dd/MM/yyyy}" + (nota is null ? "" : ": " + nota);

    public async Task<ResultadoDespacho> CapturarAsync(IReadOnlyCollection<int> permitidas, int pendienteId, DatosHora d, UsuarioAccion u, CancellationToken ct, OrigenActividad origen = OrigenActividad.Web)
    {
        if (Validar(d, u) is { } invalida)
        {
            return ResultadoDespacho.Error(invalida);
        }

        var lista = permitidas.ToList();
        // The pendiente is loaded as a tracked entity so the new activity can go into its
        // Actividades collection.
        var pendiente = await db.Pendientes.FirstOrDefaultAsync(x => x.Id == pendienteId && lista.Contains(x.EmpresaId), ct);
        if (pendiente is null)
        {
            return ResultadoDespacho.Error("Este pendiente ya cambió.");
        }

        var nota = Nota(d.Nota);
        // The null-forgiving reads rely on Validar having already rejected a missing Id, Fecha or
        // Horas.
        var hora = new HoraPendiente
        {
            PendienteClienteId = pendiente.Id,
            UsuarioId = u.Id!.Value,
            NombreUsuario = TextoPendiente.Recortar(u.Nombre, 100),
            Fecha = d.Fecha!.Value,
            Horas = d.Horas!.Value,
            Nota = nota,
            CreadoUtc = Ahora
        };
        db.HorasPendiente.Add(hora);
        // The activity is linked through the navigation collection, so Actividad is called without
        // a pendienteId.
        pendiente.Actividades.Add(Actividad(u, TipoActividadPendiente.HorasCapturadas, Describir(hora.Fecha, hora.Horas, nota), origen: origen));
        await db.SaveChangesAsync(ct);
        // hora.Id is read after saving, once the database has assigned it.
        return new ResultadoDespacho(true, "Se registraron " + Formato(hora.Horas) + ".", hora.Id);
    }

    /// <summary>La captura con su pendiente, solo si este es de una empresa permitida.</summary>
    private async Task<HoraPendiente?> PropiaAsync(IReadOnlyCollection<int> permitidas, int horaId, CancellationToken ct)
    {
        var lista = permitidas.ToList();
        // The capture comes back tracked, so the caller's changes or Remove are persisted by the
        // next save.
        return await db.HorasPendiente.Include(h => h.Pendiente)
            .FirstOrDefaultAsync(h => h.Id == horaId && lista.Contains(h.Pendiente.EmpresaId), ct);
    }

    public async Task<ResultadoDespacho> EditarAsync(IReadOnlyCollection<int> permitidas, int horaId, DatosHora d, UsuarioAccion u, CancellationToken ct, OrigenActividad origen = OrigenActividad.Web)
    {
        if (Validar(d, u) is { } invalida)
        {
            return ResultadoDespacho.Error(invalida);
        }

        var hora = await PropiaAsync(permitidas, horaId, ct);
        if (hora is null)
        {
            return ResultadoDespacho.Error(NoExiste);
        }

        // Ownership is checked after existence, so another user's capture gets SoloPropias rather
        // than NoExiste.
        if (hora.UsuarioId != u.Id)
        {
            return ResultadoDespacho.Error(SoloPropias);
        }

        // The old values are captured before being overwritten so the activity text can show both
        // before and after.
        var antes = Describir(hora.Fecha, hora.Horas, hora.Nota);
        hora.Fecha = d.Fecha!.Value;
        hora.Horas = d.Horas!.Value;
        hora.Nota = Nota(d.Nota);
        hora.ModificadoUtc = Ahora;
        db.ActividadesPendiente.Add(Actividad(u, TipoActividadPendiente.HorasEditadas, "Horas corregidas: antes " + antes + "; ahora " + Describir(hora.Fecha, hora.Horas, hora.Nota), hora.PendienteClienteId, origen));
        await db.SaveChangesAsync(ct);
        return new ResultadoDespacho(true, "Horas corregidas.", hora.Id);
    }

    public async Task<ResultadoDespacho> BorrarAsync(IReadOnlyCollection<int> permitidas, int horaId, UsuarioAccion u, CancellationToken ct, OrigenActividad origen = OrigenActividad.Web)
    {
        var hora = await PropiaAsync(permitidas, horaId, ct);
        if (hora is null)
        {
            return ResultadoDespacho.Error(NoExiste);
        }

        // Borrar skips Validar, so a session without a user is caught here and gets the ownership
        // message.
        if (u.Id is null || hora.UsuarioId != u.Id)
        {
            return ResultadoDespacho.Error(SoloPropias);
        }

        // The description is built from the loaded values before the row is marked for removal.
        db.ActividadesPendiente.Add(Actividad(u, TipoActividadPendiente.HorasBorradas, "Horas borradas: " + Describir(hora.Fecha, hora.Horas, hora.Nota), hora.PendienteClienteId, origen));
        db.HorasPendiente.Remove(hora);
        await db.SaveChangesAsync(ct);
        return new ResultadoDespacho(true, "Horas borradas.");
    }

    /// <summary>
    /// Builds an unsaved activity stamped with Ahora. A null pendienteId becomes 0, the user name
    /// is cut to 100 characters and the text to 2000.
    /// </summary>
    private ActividadPendiente Actividad(UsuarioAccion u, TipoActividadPendiente tipo, string texto, int? pendienteId = null, OrigenActividad origen = OrigenActividad.Web)
        => new()
        {
            PendienteClienteId = pendienteId.GetValueOrDefault(),
            FechaUtc = Ahora,
            UsuarioId = u.Id,
            NombreUsuario = TextoPendiente.Recortar(u.Nombre, 100),
            Tipo = tipo,
            Texto = TextoPendiente.Recortar(texto, 2000),
            Origen = origen
        };
}
