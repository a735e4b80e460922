/*
 * Serves MCP tool calls over client pending items. It lists a filtered, paged slice, returns one
 * item's detail with its activity log, and applies comment, postpone or resolve actions. The
 * listing, detail and action calls first narrow work to the company ids that IEmpresasDelUsuario
 * gives for the caller. Each item carries a "marca", the highest activity id for it (0 if none),
 * which an action must echo back, so a write based on stale data is refused. Paging cursors are
 * written with a hash of the filter inputs and read back against the recomputed hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>Aplica a la consulta de pendientes el alcance que el usuario tiene sobre el servidor.</summary>
/// <remarks>
/// Ninguna herramienta recibe el id de empresa como confiable: el alcance sale de
/// <see cref="IEmpresasDelUsuario"/> y una empresa ajena se responde igual que una inexistente.
/// No recalcula nada del diario, así que consultarlo no compite con la importación.
/// </remarks>
public sealed class FachadaPendientesMcp
{
    public const int TamanoPaginaPredeterminado = 50;
    public const int TamanoPaginaMaximo = 100;

    /// <summary>Tope de los textos que cuestan tokens: el mensaje y las notas de la bitácora.</summary>
    public const int LimiteTexto = 2000;

    private readonly AppDbContext _db;
    private readonly ConsultaPendientes _consulta;
    /// <summary>
    /// The only source of which companies a user may see; request ids are checked against it, never
    /// taken as given.
    /// </summary>
    private readonly IEmpresasDelUsuario _mias;
    private readonly TimeProvider _reloj;
    private readonly ServicioPendientes _servicio;

    public FachadaPendientesMcp(
        AppDbContext db,
        ConsultaPendientes consulta,
        IEmpresasDelUsuario mias,
        TimeProvider reloj,
        ServicioPendientes servicio)
    {
        _db = db;
        _consulta = consulta;
        _mias = mias;
        _reloj = reloj;
        _servicio = servicio;
    }

    /// <summary>
    /// A missing user, no role or no companies yields an empty page with a message, while a
    /// requested company outside scope yields null. The whole filtered list is loaded and paged in
    /// memory, and limite is used as passed.
    /// </summary>
    public async Task<PaginaPendientesMcp> ListarAsync(
        int? usuarioId, PeticionPendientesMcp peticion, int limite, string? cursor,
        CancellationToken ct)
    {
        if (usuarioId is not { } uid) return Vacia("No tienes empresas asignadas.");

        var alcance = new AccesoEmpresas(_db, uid);
        var rol = await alcance.RolAsync(ct);
        if (rol is null) return Vacia("No tienes empresas asignadas.");

        // El resumen de la bandeja es de quien inició sesión; con varias empresas, `empresaId`
        // reduce la cuenta a las que entran sobre las que resume la bandeja.
        var visibles = (await _mias.IdsAsync(uid, ct)).ToList();
        List<int> empresas;
        if (peticion.EmpresaId is { } id)
        {
            // Null here, unlike the Vacia pages above, reports the company as not found.
            if (!visibles.Contains(id)) return null;
            empresas = [id];
        }
        else empresas = visibles;

        // An administrator with no visible companies gets a different message than other roles.
        if (empresas.Count == 0)
            return Vacia(rol == RolUsuario.Administrador ? "No hay empresas activas." : "No tienes empresas asignadas.");

        var hoy = VentanaPendientes.HoyMexico(_reloj);
        var conMias = peticion.Alcance?.Trim().ToLowerInvariant() switch
        {
            "mios" => true,
            "todos" => false,
            _ => rol == RolUsuario.Contador, // los asistentes ven todo; un contador, lo suyo
        };
        // When limited to the caller's own items, any responsable sent in the request is ignored.
        var responsable = conMias ? FiltroResponsable.De(uid) : FiltroResponsable.Leer(peticion.Responsable);

        // The with expression sets the fields that Crear does not take.
        var filtro = FiltroPendientes.Crear(
            peticion.Desde, peticion.Hasta, peticion.Tipos, peticion.Severidad, hoy) with
        {
            SoloVencidos = peticion.Vencidos,
            Buscar = BusquedaPendientes.Normalizar(peticion.Buscar),
            Responsable = responsable,
        };

        var lista = await _consulta.ListaAsync(
            empresas, filtro, peticion.Pospuestos, peticion.Resueltos, peticion.VenceEl, hoy, ct);

        // La huella amarra el cursor a la ventana y el filtro; si cambian, la posición no vale.
        var huella = Huella(string.Join('|',
            peticion.EmpresaId?.ToString(CultureInfo.InvariantCulture) ?? "",
            responsable.Texto ?? "todos",
            filtro.DesdeTexto ?? "", filtro.HastaTexto ?? "",
            string.Join(',', filtro.Tipos.Select(t => t.ToString())),
            filtro.SeveridadMinima?.ToString() ?? "",
            filtro.SoloVencidos, filtro.AltasSiempre,
            peticion.VenceEl?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            filtro.Buscar ?? "", peticion.Pospuestos, peticion.Resueltos));

        // Without a cursor paging starts at 0; Leer receives the recomputed huella to compare
        // against the cursor.
        var posicion = cursor is null ? 0 : CursorPendientesMcp.Leer(cursor, huella);
        var pagina = lista.Skip(posicion).Take(limite).ToList();
        // With 120 items, a cursor at 50 and a limit of 50, the page holds 50 and 100 < 120, so
        // the next cursor points at 100. From 100 the page holds 20 and 120 < 120 is false, so no
        // cursor is returned.
        var hayMas = posicion + pagina.Count < lista.Count;

        // Only the items on this page are queried.
        var marcas = await MarcasAsync(pagina.Select(t => t.Id), ct);

        return new PaginaPendientesMcp(null, lista.Count, hayMas,
            hayMas ? CursorPendientesMcp.Escribir(posicion + pagina.Count, huella) : null,
            pagina, marcas);
    }

    /// <summary>
    /// Returns null when the user is missing, has no companies, the item is outside their
    /// companies, or the activity log comes back null.
    /// </summary>
    public async Task<DetallePendienteMcp> DetalleAsync(int? usuarioId, int pendienteId, CancellationToken ct)
    {
        if (usuarioId is not { } uid) return null;
        var visibles = (await _mias.IdsAsync(uid, ct)).ToList();
        if (visibles.Count == 0) return null;

        // Matching on id and visible company in one query makes an item of another company look
        // nonexistent.
        var detalle = await _db.Pendientes.AsNoTracking()
            .Where(x => x.Id == pendienteId && visibles.Contains(x.EmpresaId))
            .Select(x => new
            {
                x.Id, x.EmpresaId, x.Empresa.Rfc, x.Empresa.RazonSocial,
                x.Tipo, x.Ejercicio, x.Periodo, x.Severidad, x.Motivo, x.Titulo,
                x.Estado, x.PospuestoHasta, x.Vencimiento, x.ResponsableId,
            })
            .FirstOrDefaultAsync(ct);
        if (detalle is null) return null;

        var actividad = await _consulta.BitacoraAsync(visibles, pendienteId, ct);
        if (actividad is null) return null;

        var hoy = VentanaPendientes.HoyMexico(_reloj);
        // Postponement holds only while the review date is after today. On that date itself the
        // item reads as open again.
        var pospuesto = detalle.PospuestoHasta is { } revision && revision > hoy;
        // Any state other than Abierto and ResueltoPorUsuario is reported as "cerrado".
        var estado = detalle.Estado switch
        {
            EstadoPendiente.Abierto => pospuesto ? "pospuesto" : "abierto",
            EstadoPendiente.ResueltoPorUsuario => "resuelto",
            _ => "cerrado",
        };
        // Only an open, non-postponed item whose due date is strictly before today counts as
        // overdue.
        var vencido = detalle.Estado == EstadoPendiente.Abierto && !pospuesto
                      && detalle.Vencimiento is { } fecha && fecha < hoy;

        var nombres = await ResponsablesPendientes.NombresAsync(
            _db, [detalle.ResponsableId], ct);
        // An id without a stored name shows as "#17" for id 17.
        var responsable = detalle.ResponsableId is { } responsableId
            ? nombres.GetValueOrDefault(responsableId) ?? $"#{responsableId}"
            : null;

        return new DetallePendienteMcp(
            detalle.Id, detalle.EmpresaId, detalle.Rfc, detalle.RazonSocial,
            detalle.Tipo, detalle.Ejercicio, detalle.Periodo, detalle.Severidad,
            detalle.Motivo, detalle.Titulo, estado, detalle.PospuestoHasta,
            detalle.Vencimiento, vencido, detalle.ResponsableId, responsable, actividad,
            await MarcaAsync(pendienteId, ct));
    }

    /// <summary>
    /// Checks run in order: scope, marca, then state. A failed marca or state check returns the
    /// current marca with Ok false and makes no write. Commenting is allowed in any state, while
    /// postpone and resolve need an open item.
    /// </summary>
    public async Task<AccionPendienteMcp> ActuarAsync(
        int? usuarioId, int pendienteId, int marcaVista, AccionPendiente accion,
        string texto, DateOnly? hasta, CancellationToken ct)
    {
        if (usuarioId is not { } uid) return null;
        var visibles = (await _mias.IdsAsync(uid, ct)).ToList();
        if (visibles.Count == 0) return null;

        var pendiente = await _db.Pendientes.AsNoTracking()
            .Where(x => x.Id == pendienteId && visibles.Contains(x.EmpresaId))
            .Select(x => new { x.EmpresaId, x.Estado })
            .FirstOrDefaultAsync(ct);
        if (pendiente is null) return null;

        var marca = await MarcaAsync(pendienteId, ct);
        // A different marca means some activity was added since the caller read the item.
        if (marca != marcaVista)
            return new AccionPendienteMcp(false, "Este pendiente ya cambió.", pendiente.EmpresaId, marca);

        if (accion != AccionPendiente.Comentar && pendiente.Estado != EstadoPendiente.Abierto)
            return new AccionPendienteMcp(false, MensajeEstado(accion, pendiente.Estado),
                pendiente.EmpresaId, marca);

        // An unknown user id is recorded with an empty name.
        var nombre = await _db.Usuarios.AsNoTracking()
            .Where(u => u.Id == uid).Select(u => u.NombreUsuario).FirstOrDefaultAsync(ct);
        var usuario = new UsuarioAccion(uid, nombre ?? "");

        var resultado = accion switch
        {
            AccionPendiente.Comentar =>
                await _servicio.ComentarAsync(pendiente.EmpresaId, pendienteId, usuario, texto, ct, OrigenActividad.Ia),
            AccionPendiente.Posponer =>
                await _servicio.PosponerAsync(pendiente.EmpresaId, pendienteId, usuario, hasta, texto, ct, OrigenActividad.Ia),
            _ => await _servicio.ResolverAsync(pendiente.EmpresaId, pendienteId, usuario,
                string.IsNullOrWhiteSpace(texto) ? "Atendido." : texto, ct, OrigenActividad.Ia),
        };

        // The marca is read again after the write so the caller can act once more without
        // re-reading the item.
        return new AccionPendienteMcp(resultado.Ok, resultado.Mensaje, pendiente.EmpresaId,
            await MarcaAsync(pendienteId, ct));
    }

    /// <summary>
    /// Marca de versión del pendiente: el id de su última actividad, o 0 si no tiene.
    /// </summary>
    /// <remarks>
    /// El número no se interpreta, solo se repite para que el agente lo devuelva y se
    /// rechace un dato que cambió por escrito ajeno.
    /// </remarks>
    public async Task<int> MarcaAsync(int pendienteId, CancellationToken ct)
        => await _db.ActividadesPendiente.AsNoTracking()
            .Where(a => a.PendienteClienteId == pendienteId)
            .MaxAsync(a => (int?)a.Id, ct) ?? 0;

    /// <summary>Marcas de todos los pendientes de la página, en una sola consulta.</summary>
    private async Task<Dictionary<int, int>> MarcasAsync(IEnumerable<int> ids, CancellationToken ct)
    {
        // With no ids, no query is sent.
        var especificos = ids.Distinct().ToList();
        if (especificos.Count == 0) return [];

        var filas = await _db.ActividadesPendiente.AsNoTracking()
            .Where(a => especificos.Contains(a.PendienteClienteId))
            .GroupBy(a => a.PendienteClienteId)
            .Select(g => new { Id = g.Key, Marca = g.Max(a => a.Id) })
            .ToListAsync(ct);
        // Items without activity are absent from the dictionary, whereas MarcaAsync gives 0 for
        // them.
        return filas.ToDictionary(x => x.Id, x => x.Marca);
    }

    private static string MensajeEstado(AccionPendiente accion, EstadoPendiente estado)
    {
        // Comentar never reaches here, so any action other than Posponer is worded as attending.
        var intento = accion == AccionPendiente.Posponer ? "posponer" : "atender";
        // Any non-open state besides ResueltoPorUsuario is described as closed because it is no
        // longer detected.
        var causa = estado == EstadoPendiente.ResueltoPorUsuario
            ? "ya está atendido"
            : "está cerrado porque ya no se detecta";
        return $"No se puede {intento} este pendiente: {causa}.";
    }

    /// <summary>
    /// Total 0, no more pages and no cursor.
    /// </summary>
    private static PaginaPendientesMcp Vacia(string mensaje) => new(
        mensaje, 0, false, null, Array.Empty<TarjetaPendiente>(),
        new Dictionary<int, int>());

    /// <summary>
    /// SHA-256 of the UTF-8 text as uppercase hex, cut to its first 16 characters (64 bits).
    /// </summary>
    private static string Huella(string texto)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)))[..16];
}
