using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

// La empresa con la que arranca cada página, por usuario.
public sealed class ServicioEmpresaPredeterminada
{
    private readonly AppDbContext _db;

    public ServicioEmpresaPredeterminada(AppDbContext db) => _db = db;

    // La guardada por este usuario, si sigue siendo utilizable:
    // se lee el id guardado y se comprueba que siga Activa y siga siendo accesible para el usuario.
    public async Task<Empresa?> ObtenerAsync(int? usuarioId, CancellationToken ct)
    {
        if (usuarioId is not int id)
            return null;

        // The result is a detached copy with only four fields filled in. It is for reading and
        // must not be attached or saved.
        var empresa = await _db.Usuarios.AsNoTracking()
            .Where(u => u.Id == id && u.EmpresaPredeterminada != null && u.EmpresaPredeterminada.Activa)
            .Select(u => new Empresa
            {
                Id = u.EmpresaPredeterminada!.Id,
                Rfc = u.EmpresaPredeterminada.Rfc,
                RazonSocial = u.EmpresaPredeterminada.RazonSocial,
                Activa = u.EmpresaPredeterminada.Activa
            }).FirstOrDefaultAsync(ct);

        // A company that is active but no longer accessible to this user counts as having no
        // default.
        return empresa is not null && await new AccesoEmpresas(_db, id).PuedeAsync(empresa.Id, ct)
            ? empresa
            : null;
    }

    // Guarda la elección de una página. Un Id null —el usuario eligió "Todas"— la BORRA a propósito.
    //
    // Rechaza en silencio lo que no exista, no sea accesible para el usuario o esté desactivado:
    // en ese caso la preferencia queda vacía. Devuelve false solo si el usuario no existe.
    public async Task<bool> GuardarAsync(int usuarioId, int? empresaId, CancellationToken ct)
    {
        var propia = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId, ct);
        if (propia is null)
            return false;

        // A null id skips both queries and leaves valida false, which clears the preference.
        var valida = empresaId is int id
            && await _db.Empresas.AnyAsync(e => e.Id == id && e.Activa, ct)
            && await new AccesoEmpresas(_db, usuarioId).PuedeAsync(id, ct);

        // An invalid choice clears the preference instead of keeping the previous one.
        propia.EmpresaPredeterminadaId = valida ? empresaId : null;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    // El filtro de una página, ya acotado:
    //  - el usuario eligió en la página              -> se usa eso;
    //  - no eligió y hay predeterminada utilizable   -> se parte de esa empresa;
    //  - no eligió y no hay predeterminada           -> se parte de una lista vacía.
    //
    // En todos los casos se acota a los accesos del usuario por la vía única.
    public async Task<List<int>> ResolverAsync(int? usuarioId, IReadOnlyCollection<int> enviadas,
        bool filtrado, CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(_db, usuarioId);
        // An explicit page filter wins even when it sent no ids. The saved default applies only
        // when the page neither filtered nor sent anything.
        if (filtrado || enviadas.Count > 0)
            return await acceso.RestringirAsync(enviadas, ct);

        var guardada = await ObtenerAsync(usuarioId, ct);
        return await acceso.RestringirAsync(guardada is not null ? [guardada.Id] : [], ct);
    }
}
