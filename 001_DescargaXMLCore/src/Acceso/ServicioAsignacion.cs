using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

/// <summary>
/// Asignación del responsable y los apoyos de cada empresa. Concentra las reglas de la pantalla:
///
/// • El contador no asigna.
/// • Quien no administra la licencia solo nombra a personas de su equipo, y no retira al
///   responsable ni a los apoyos que quedan fuera de él.
///
/// Los mensajes ya vienen pensados para el cliente: describen qué pasa y por qué, jamás el
/// error de la base de datos.
/// </summary>
public sealed partial class ServicioAsignacion
{
    public const int MaximoMasivo = 500;

    private const string ErrorPermiso = "No tienes permiso para asignar clientes.";
    private const string ErrorEquipo = "Solo puedes asignar a personas de tu equipo.";
    private const string ErrorNoExiste = "Ese usuario ya no existe.";

    private readonly AppDbContext _db;

    public ServicioAsignacion(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Guarda el responsable y los apoyos de una empresa. Todos deben ser elegibles para quien
    /// guarda; si no administra la licencia, se conservan los apoyos de fuera de su equipo.
    /// </summary>
    public async Task<ResultadoUsuario> GuardarAsync(AccesoEmpresas acceso, int empresaId,
        int? responsableId, IReadOnlyCollection<int> apoyoIds, CancellationToken ct)
    {
        if (await SinPermisoAsync(acceso, ct))
            return ResultadoUsuario.Falla(ErrorPermiso);

        await acceso.ExigirAsync(empresaId, ct);

        var elegibles = (await ElegiblesAsync(acceso, ct)).Select(o => o.Id).ToHashSet();
        var esAdmin = await acceso.EsAdministradorAsync(ct);
        var equipo = await EquipoAsync(acceso, esAdmin, ct);

        var empresa = (await CargarAsync([empresaId], ct)).FirstOrDefault()
                      ?? throw new EmpresaNoPermitidaException(empresaId);

        // Duplicate ids are collapsed before the eligibility check.
        var apoyos = apoyoIds.Distinct().ToList();
        if (apoyos.Any(a => !elegibles.Contains(a)))
            return ResultadoUsuario.Falla(esAdmin ? ErrorNoExiste : ErrorEquipo);

        var error = ValidarResponsable(empresa, responsableId, elegibles, equipo, esAdmin);
        if (error is not null)
            return error;

        // Quien no administra conserva los apoyos de fuera de su equipo, que no puede gestionar.
        var finales = esAdmin
            ? apoyos.ToHashSet()
            : empresa.Apoyos.Select(a => a.UsuarioId).Where(u => !equipo.Contains(u)).Concat(apoyos).ToHashSet();

        await AplicarAsync(acceso, empresa, responsableId, finales, ct);
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    /// <summary>
    /// Nombra un mismo responsable en varias empresas a la vez. Se valida todo antes de cambiar
    /// nada; los apoyos de cada empresa se conservan.
    /// </summary>
    public async Task<ResultadoUsuario> AsignarResponsableMasivoAsync(AccesoEmpresas acceso,
        IReadOnlyCollection<int> empresaIds, int responsableId, CancellationToken ct)
    {
        if (await SinPermisoAsync(acceso, ct))
            return ResultadoUsuario.Falla(ErrorPermiso);

        var ids = empresaIds.Distinct().ToList();
        if (ids.Count == 0) return ResultadoUsuario.Falla("Selecciona al menos una empresa.");
        if (ids.Count > MaximoMasivo) return ResultadoUsuario.Falla($"Selecciona hasta {MaximoMasivo} empresas.");

        // Every company is checked against the caller's access before anything is loaded or
        // validated.
        foreach (var id in ids) await acceso.ExigirAsync(id, ct);

        var elegibles = (await ElegiblesAsync(acceso, ct)).Select(o => o.Id).ToHashSet();
        var esAdmin = await acceso.EsAdministradorAsync(ct);
        var equipo = await EquipoAsync(acceso, esAdmin, ct);

        var empresas = await CargarAsync(ids, ct);
        // A count mismatch means some requested id was not found; the exception names the first
        // missing one.
        if (empresas.Count != ids.Count)
            throw new EmpresaNoPermitidaException(ids.First(i => empresas.All(e => e.Id != i)));

        // Every company is validated before any is changed, so one rejected company leaves the
        // whole batch untouched.
        foreach (var e in empresas)
        {
            var error = ValidarResponsable(e, responsableId, elegibles, equipo, esAdmin);
            if (error is not null)
                return error;
        }

        foreach (var e in empresas)
            await AplicarAsync(acceso, e, responsableId, e.Apoyos.Select(a => a.UsuarioId).ToHashSet(), ct);

        // A single save writes all companies together.
        await _db.SaveChangesAsync(ct);
        return ResultadoUsuario.Ok();
    }

    private async Task<List<Empresa>> CargarAsync(IReadOnlyCollection<int> ids, CancellationToken ct)
    {
        var filas = await _db.Empresas.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.Rfc, e.ResponsableId })
            .ToListAsync(ct);

        var apoyos = await _db.EmpresasApoyo
            .Where(a => ids.Contains(a.EmpresaId))
            .ToListAsync(ct);

        var lista = new List<Empresa>();
        foreach (var f in filas)
        {
            // An entity already tracked by this context is reused, because attaching a second
            // instance with the same key would fail.
            var e = _db.Empresas.Local.FirstOrDefault(x => x.Id == f.Id);

            // La proyección anónima no trae las apoyos: se resuelven aparte.
            if (e is null)
            {
                e = new Empresa
                {
                    Id = f.Id,
                    Rfc = f.Rfc,
                    ResponsableId = f.ResponsableId,
                };
                // Attaching makes later changes to the responsible and supports tracked for the
                // save.
                _db.Attach(e);
                e.Apoyos = apoyos.Where(a => a.EmpresaId == f.Id).ToList();
            }

            lista.Add(e);
        }

        return lista;
    }

    /// <summary>
    /// Personas del equipo de quien guarda; vacío si administra la licencia.
    /// </summary>
    private async Task<HashSet<int>> EquipoAsync(AccesoEmpresas acceso, bool esAdmin, CancellationToken ct)
    {
        // Admins, and callers without a user id, get an empty team.
        if (!esAdmin && acceso.UsuarioId is int yo)
            return await ReglaVisibilidad.PersonasAsync(_db, yo, RolUsuario.Supervisor, ct);

        return new HashSet<int>();
    }

    private static async Task<bool> SinPermisoAsync(AccesoEmpresas acceso, CancellationToken ct)
    {
        var rol = await acceso.RolAsync(ct);
        // A caller with no role is refused the same way as an accountant.
        return rol is null or RolUsuario.Contador;
    }

    /// <summary>
    /// Si el responsable actual es de fuera del equipo, quien no administra solo puede dejarlo
    /// como está; en otro caso el nuevo responsable debe ser elegible.
    /// </summary>
    private static ResultadoUsuario? ValidarResponsable(Empresa empresa, int? responsableId,
        HashSet<int> elegibles, HashSet<int> equipo, bool esAdmin)
    {
        var error = ResultadoUsuario.Falla(esAdmin ? ErrorNoExiste : ErrorEquipo);

        // A non-admin may only keep an out-of-team responsible: passing the same id passes, while
        // null or any other id is rejected.
        if (!esAdmin && empresa.ResponsableId is int actual && !equipo.Contains(actual))
            return responsableId == actual ? null : error;

        // Null means no responsible and is accepted here.
        if (responsableId is int r && !elegibles.Contains(r))
            return error;

        return null;
    }
}
