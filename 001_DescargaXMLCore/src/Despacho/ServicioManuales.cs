using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Despacho;

// Pendientes que el despacho crea a mano. Conviven con los generados: comparten
// tabla, bandeja y reglas, así que resolver, vencer o recurrir funcionan igual.
public sealed class ServicioManuales(AppDbContext db, TimeProvider reloj)
{
    public const int MaxTitulo = 200;
    public const int MaxDescripcion = 500;

    private DateTime Ahora { get { return reloj.GetUtcNow().UtcDateTime; } }

    // Devuelve el mensaje del primer dato no válido, o null si todo es correcto.
    public static string Validar(string? titulo, string? descripcion, DateOnly? vencimiento, SeveridadPendiente severidad)
    {
        if (string.IsNullOrWhiteSpace(titulo)) { return "Escribe el título."; }
        // Length is measured after trimming, so a 205-character title with 10 surrounding spaces
        // passes as 195, matching what is stored.
        if (titulo.Trim().Length > MaxTitulo) { return $"El título admite como máximo {MaxTitulo} caracteres."; }
        if (descripcion is not null && descripcion.Trim().Length > MaxDescripcion)
        { return $"La descripción admite como máximo {MaxDescripcion} caracteres."; }
        if (vencimiento is null) { return "Indica el vencimiento."; }
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(severidad)) { return "Elige la severidad."; }
        return null;
    }

    public async Task<ResultadoDespacho> CrearAsync(
        IReadOnlyCollection<int> permitidas, DatosManual d, UsuarioAccion u, CancellationToken ct)
    {
        var error = Validar(d.Titulo, d.Descripcion, d.Vencimiento, d.Severidad);
        if (error is not null) { return ResultadoDespacho.Error(error); }

        // La empresa tiene que estar entre las suyas y activa: aquí no hay ningún
        // pendiente del que cogerla.
        var responsible = permitidas.Contains(d.EmpresaId)
            ? await db.Empresas.AsNoTracking()
                .Where(e => e.Id == d.EmpresaId && e.Activa)
                .Select(e => new { e.ResponsableId })
                .FirstOrDefaultAsync(ct)
            : null;
        // Null covers a company outside the permitted list, an inactive one and a missing one
        // alike.
        if (responsible is null) { return ResultadoDespacho.Error("Empresa no válida."); }

        var titulo = d.Titulo.Trim();
        var p = new PendienteCliente
        {
            EmpresaId = d.EmpresaId,
            Tipo = TipoPendiente.Manual,
            // Una clave propia para cada uno, que no coincide con la de ningún automático.
            Clave = "Man-" + Guid.NewGuid().ToString("N"),
            Titulo = titulo,
            Motivo = d.Descripcion?.Trim() ?? "",
            Enlace = "",
            Severidad = d.Severidad,
            Vencimiento = d.Vencimiento,
            Estado = EstadoPendiente.Abierto,
            PrimeraVezUtc = Ahora,
            UltimaVezVistoUtc = Ahora,
            ResponsableId = responsible.ResponsableId,
        };
        // Attached through the navigation before Add, so the task and its activity are saved by
        // the same SaveChangesAsync.
        p.Actividades.Add(Actividad(u, TipoActividadPendiente.Creado, $"Creado: {titulo}."));
        db.Pendientes.Add(p);
        await db.SaveChangesAsync(ct);
        // Id is read after saving, once the generated key has been filled in.
        return new ResultadoDespacho(true, "Pendiente creado.", p.Id);
    }

    // Solo el nombre, el texto, el vencimiento o la severidad: la empresa y el
    // tipo no se mueven.
    public async Task<ResultadoDespacho> EditarAsync(
        IReadOnlyCollection<int> permitidas, int pendienteId, DatosManual d, UsuarioAccion u, CancellationToken ct)
    {
        var error = Validar(d.Titulo, d.Descripcion, d.Vencimiento, d.Severidad);
        if (error is not null) { return ResultadoDespacho.Error(error); }

        var lista = permitidas.ToList();
        // Filtering by the permitted companies in the query makes another office's task look the
        // same as a deleted one.
        var p = await db.Pendientes
            .FirstOrDefaultAsync(x => x.Id == pendienteId && lista.Contains(x.EmpresaId), ct);
        if (p is null) { return ResultadoDespacho.Error("Este pendiente ya cambió."); }

        // Los que no son manuales no se editan a mano.
        if (p.Tipo != TipoPendiente.Manual)
        { return ResultadoDespacho.Error("Solo se pueden editar los pendientes manuales."); }

        // Validar has already rejected a null or blank title, so Trim cannot fail here.
        p.Titulo = d.Titulo.Trim();
        // A missing description is stored as an empty string, never as null.
        p.Motivo = d.Descripcion?.Trim() ?? "";
        p.Vencimiento = d.Vencimiento;
        p.Severidad = d.Severidad;
        p.Actividades.Add(Actividad(u, TipoActividadPendiente.Editado,
            $"Editado: {p.Titulo}, vence {d.Vencimiento:dd/MM/yyyy}, severidad {d.Severidad}."));
        await db.SaveChangesAsync(ct);
        return new ResultadoDespacho(true, "Pendiente actualizado.", p.Id);
    }

    private ActividadPendiente Actividad(UsuarioAccion u, TipoActividadPendiente tipo, string texto)
    {
        return new ActividadPendiente
        {
            FechaUtc = Ahora,
            UsuarioId = u.Id,
            NombreUsuario = TextoPendiente.Recortar(u.Nombre, 100),
            Tipo = tipo,
            Texto = TextoPendiente.Recortar(texto, 2000),
        };
    }
}

// Lo que llega del formulario para crear o editar uno.
public sealed record DatosManual(
    int EmpresaId,
    string? Titulo,
    string? Descripcion,
    DateOnly? Vencimiento,
    SeveridadPendiente Severidad);
