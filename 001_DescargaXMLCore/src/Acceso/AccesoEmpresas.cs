using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Acceso;

/// <summary>
/// Portero de las empresas visibles para el usuario que hace la consulta. El rol y las empresas
/// permitidas salen de <see cref="ReglaVisibilidad"/>; el cálculo se hace una sola vez y se guarda
/// dentro de este objeto.
/// </summary>
public sealed class AccesoEmpresas
{
    /// <summary>
    /// Id que no corresponde a ninguna empresa: se devuelve cuando el usuario no tiene ninguna
    /// empresa permitida entre las pedidas, para que la consulta no devuelva nada.
    /// </summary>
    public const int NingunaEmpresa = 0;

    public const string MensajeSinEmpresasAsignadas =
        "No tienes empresas asignadas.";

    private readonly AppDbContext _db;

    // El rol y las empresas permitidas, calculados la primera vez que se piden.
    private (RolUsuario Rol, HashSet<int> Permitidas)? _calculo;
    /// <summary>
    /// Needed apart from _calculo because a missing user legitimately yields a null result, so null
    /// cannot mean "not yet calculated".
    /// </summary>
    private bool _calculado;

    public AccesoEmpresas(AppDbContext db, int? usuarioId)
    {
        _db = db;
        UsuarioId = usuarioId;
    }

    /// <summary>La cuenta que hace la consulta; <c>null</c> cuando no hay usuario.</summary>
    public int? UsuarioId { get; }

    /// <summary>
    /// Calculated once per instance; later calls reuse the result even if the user's role or
    /// assignments change while this object lives.
    /// </summary>
    private async Task<(RolUsuario Rol, HashSet<int> Permitidas)?> CalculoAsync(CancellationToken ct)
    {
        if (!_calculado)
        {
            _calculo = UsuarioId is int usuarioId
                ? await ReglaVisibilidad.CalcularAsync(_db, usuarioId, ct)
                : null;
            _calculado = true;
        }
        return _calculo;
    }

    /// <summary>El rol del usuario, o nulo sin usuario.</summary>
    public async Task<RolUsuario?> RolAsync(CancellationToken ct)
        => (await CalculoAsync(ct))?.Rol;

    /// <summary>
    /// With no user the role is null, so this is false.
    /// </summary>
    public async Task<bool> EsAdministradorAsync(CancellationToken ct)
        => await RolAsync(ct) == RolUsuario.Administrador;

    /// <summary>Las empresas que el usuario ve; vacío sin usuario.</summary>
    public async Task<IReadOnlySet<int>> PermitidasAsync(CancellationToken ct)
        => (await CalculoAsync(ct))?.Permitidas ?? [];

    public async Task<bool> PuedeAsync(int empresaId, CancellationToken ct)
        => (await PermitidasAsync(ct)).Contains(empresaId);

    /// <summary>
    /// There is no administrator shortcut here: the check uses only the allowed set.
    /// </summary>
    public async Task ExigirAsync(int empresaId, CancellationToken ct)
    {
        if (!await PuedeAsync(empresaId, ct))
            throw new EmpresaNoPermitidaException(empresaId);
    }

    /// <summary>
    /// De los IDs pedidos se queda con los que el usuario ve. El Administrador recibe lo pedido tal
    /// cual. Para los demás, un pedido vacío significa "todas las permitidas"; si no queda ninguna,
    /// se devuelve <see cref="NingunaEmpresa"/>.
    /// </summary>
    public async Task<List<int>> RestringirAsync(IEnumerable<int>? pedidas, CancellationToken ct)
    {
        // A null request counts as empty, and duplicates are dropped. The administrator gets this
        // deduplicated list back even when it is empty.
        var pedido = (pedidas ?? Array.Empty<int>()).Distinct().ToList();
        if (await EsAdministradorAsync(ct))
            return pedido;

        var permitidas = await PermitidasAsync(ct);
        // A non-empty request keeps its own order. Example: request [5, 3, 5, 9] with allowed {3,
        // 9} gives [3, 9]. With allowed {7}, it gives [NingunaEmpresa].
        var dadas = pedido.Count == 0
            ? permitidas.OrderBy(x => x).ToList()
            : pedido.Where(permitidas.Contains).ToList();

        // An empty list here would mean "all allowed" if fed back into this method, so the
        // sentinel stands in for no access.
        return dadas.Count > 0 ? dadas : [NingunaEmpresa];
    }

    /// <summary>
    /// Para filtrar consultas por empresa: <c>null</c> en el Administrador (sin filtro), la lista
    /// ordenada de permitidas si no. Sin empresas asignadas, la lista está vacía.
    /// </summary>
    public async Task<IReadOnlyCollection<int>?> SoloEmpresasAsync(CancellationToken ct)
        => await EsAdministradorAsync(ct) ? null : (await PermitidasAsync(ct)).OrderBy(x => x).ToList();

    /// <summary>
    /// Empresas que el usuario ve; <c>incluirInactivas</c> decide si entran las inactivas.
    /// Sin usuario, la lista vacía.
    /// </summary>
    public async Task<List<Empresa>> EmpresasVisiblesAsync(
        CancellationToken ct, bool incluirInactivas = false)
    {
        // An empty set, as with no user, matches no rows.
        var permitidas = (await PermitidasAsync(ct)).ToArray();
        return await _db.Empresas
            .AsNoTracking()
            .Where(e => permitidas.Contains(e.Id) && (incluirInactivas || e.Activa))
            .OrderBy(e => e.RazonSocial).ThenBy(e => e.Rfc).ToListAsync(ct);
    }
}
