/*
 * Exposes reading, capturing, correcting and deleting hours on a pending item on behalf of a user
 * id. Each call first loads the user's company ids, then runs a read-only query to find which of
 * those companies owns the pending item or capture. If no company matches, the call stops before
 * ServicioHoras is reached. Otherwise that company goes to ServicioHoras as a one-element list,
 * together with a UsuarioAccion looked up by id. The results carry the resolved company id.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>El agente captura e edita horas, con su identidad.</summary>
public sealed class FachadaHorasMcp
{
    private readonly AppDbContext _db;
    private readonly IEmpresasDelUsuario _empresasDelUsuario;
    private readonly ServicioHoras _horas;

    public FachadaHorasMcp(AppDbContext db, IEmpresasDelUsuario mias, ServicioHoras horas)
    {
        _db = db;
        _empresasDelUsuario = mias;
        _horas = horas;
    }

    /// <summary>
    /// Returns null when no user id is given, when the pending item is outside the user's
    /// companies, and when DePendienteAsync itself returns null, so the caller cannot tell these
    /// cases apart.
    /// </summary>
    public async Task<HorasPendienteMcp?> ConsultarAsync(int? usuarioId, int pendienteId,
        CancellationToken ct)
    {
        var id = usuarioId;
        if (id is null)
            return null;

        var miasIds = (await _empresasDelUsuario.IdsAsync(id, ct)).ToList();
        var empresaId = await EmpresaDePendienteAsync(miasIds, pendienteId, ct);
        if (empresaId is null)
            return null;

        var horas = await _horas.DePendienteAsync([empresaId.Value], pendienteId, id, ct);
        return horas is null ? null : new HorasPendienteMcp(empresaId.Value, horas);
    }

    public async Task<ResultadoHorasMcp?> RegistrarAsync(int? usuarioId, int pendienteId,
        DatosHora datos, CancellationToken ct)
    {
        var id = usuarioId;
        if (id is null)
            return null;

        var miasIds = (await _empresasDelUsuario.IdsAsync(id, ct)).ToList();
        var empresaId = await EmpresaDePendienteAsync(miasIds, pendienteId, ct);
        if (empresaId is null)
            return null;

        var usuario = await UsuarioAsync(id.Value, ct);
        // Only the resolved company is passed, so the service works within that single company,
        // and the write is tagged with OrigenActividad.Ia.
        var rd = await _horas.CapturarAsync([empresaId.Value], pendienteId, datos, usuario, ct,
            OrigenActividad.Ia);

        return new ResultadoHorasMcp(rd.Ok, rd.Mensaje, empresaId, rd.Id);
    }

    /// <summary>
    /// Unlike the pending-item methods, a missing user id or an unreachable capture gives the
    /// SinCaptura failure result instead of null.
    /// </summary>
    public async Task<ResultadoHorasMcp?> CorregirAsync(int? usuarioId, int capturaId,
        DatosHora datos, CancellationToken ct)
    {
        var id = usuarioId;
        if (id is null)
            return SinCaptura();

        var miasIds = (await _empresasDelUsuario.IdsAsync(id, ct)).ToList();
        var empresaId = await EmpresaDeCapturaAsync(miasIds, capturaId, ct);
        if (empresaId is null)
            return SinCaptura();

        var usuario = await UsuarioAsync(id.Value, ct);
        var rd = await _horas.EditarAsync([empresaId.Value], capturaId, datos, usuario, ct,
            OrigenActividad.Ia);

        // If the service returns no Id, the given capturaId is reported instead: a null Id with
        // capturaId 42 yields 42.
        return new ResultadoHorasMcp(rd.Ok, rd.Mensaje, empresaId, rd.Id ?? capturaId);
    }

    public async Task<ResultadoHorasMcp?> BorrarAsync(int? usuarioId, int capturaId, CancellationToken ct)
    {
        var id = usuarioId;
        if (id is null)
            return SinCaptura();

        var miasIds = (await _empresasDelUsuario.IdsAsync(id, ct)).ToList();
        var empresaId = await EmpresaDeCapturaAsync(miasIds, capturaId, ct);
        if (empresaId is null)
            return SinCaptura();

        var usuario = await UsuarioAsync(id.Value, ct);
        var rd = await _horas.BorrarAsync([empresaId.Value], capturaId, usuario, ct,
            OrigenActividad.Ia);

        return new ResultadoHorasMcp(rd.Ok, rd.Mensaje, empresaId, capturaId);
    }

    private static ResultadoHorasMcp SinCaptura() => new(false, "Esa captura ya no existe.", null, null);

    /// <summary>
    /// An empty visible list returns null without querying. The cast to int? makes a missing or
    /// foreign pending item come back as null rather than 0.
    /// </summary>
    private async Task<int?> EmpresaDePendienteAsync(IReadOnlyList<int> visibles,
        int pendienteId, CancellationToken ct)
    {
        var ids = visibles.ToList();
        if (ids.Count == 0)
            return null;

        return await _db.Pendientes.AsNoTracking()
            .Where(p => p.Id == pendienteId && ids.Contains(p.EmpresaId))
            .Select(p => (int?)p.EmpresaId)
            .FirstOrDefaultAsync(ct);
    }

    private async Task<int?> EmpresaDeCapturaAsync(IReadOnlyList<int> visibles,
        int capturaId, CancellationToken ct)
    {
        var ids = visibles.ToList();
        if (ids.Count == 0)
            return null;

        // The company is read through the capture's Pendiente, so a capture counts only when its
        // pending item belongs to one of the visible companies.
        return await _db.HorasPendiente.AsNoTracking()
            .Where(h => h.Id == capturaId && ids.Contains(h.Pendiente.EmpresaId))
            .Select(h => (int?)h.Pendiente.EmpresaId)
            .FirstOrDefaultAsync(ct);
    }

    private async Task<UsuarioAccion> UsuarioAsync(int uid, CancellationToken ct)
    {
        var nombre = await _db.Usuarios.AsNoTracking()
            .Where(u => u.Id == uid)
            .Select(u => u.NombreUsuario)
            .FirstOrDefaultAsync(ct);
        // An unknown user id still produces a UsuarioAccion, with an empty name.
        return new UsuarioAccion(uid, nombre ?? "");
    }
}
