using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Efos;

namespace DescargaXML.Core.Mcp;

/// <summary>Situación de un RFC en la lista EFOS/EDOS, con el peso de lo facturado contra él.</summary>
/// <param name="Situacion">presunto / definitivo / desvirtuado / sentencia favorable.</param>
/// <param name="PublicacionSat">Fecha de publicación por el SAT.</param>
/// <param name="PublicacionDof">Fecha de publicación en el DOF.</param>
/// <param name="Facturas">Facturas recibidas de ese RFC en la empresa.</param>
/// <param name="TotalMxn">Total de esas facturas, en MXN.</param>
/// <param name="IvaMxn">IVA de esas facturas, en MXN.</param>
/// <param name="SinTipoCambio">Facturas que no pudieron convertirse a MXN; los importes quedan incompletos.</param>
/// <param name="EstadoPendiente">Estado del pendiente de ese RFC (abierto, resuelto o cerrado), si lo hay.</param>
public sealed record ProveedorEfosMcp(
    string Rfc,
    string Nombre,
    string Situacion,
    DateOnly? PublicacionSat,
    DateOnly? PublicacionDof,
    int Facturas,
    decimal TotalMxn,
    decimal IvaMxn,
    int SinTipoCambio,
    string? EstadoPendiente);

/// <summary>Proveedores de la empresa incluidos en la lista EFOS/EDOS.</summary>
public sealed record ListaEfosMcp(
    int EmpresaId,
    bool IncluirHistorico,
    DateOnly? InformacionAl,
    IReadOnlyList<ProveedorEfosMcp> Proveedores);

/// <summary>
/// Proveedores de la empresa que aparecen en la lista EFOS/EDOS del SAT, junto con lo facturado contra ellos.
/// </summary>
public sealed class FachadaEfosMcp
{
    private readonly AppDbContext _db;
    private readonly ServicioEfos _servicio;

    public FachadaEfosMcp(AppDbContext db, ServicioEfos servicio)
        => (_db, _servicio) = (db, servicio);

    /// <summary>
    /// Returns null when the user may not access the company, and a list otherwise, possibly with
    /// no suppliers. Callers must keep those two cases apart.
    /// </summary>
    public async Task<ListaEfosMcp?> ProveedoresAsync(
        int? usuarioId,
        int empresaId,
        bool incluirHistorico,
        CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(_db, usuarioId);
        // Access is checked before any query, so nothing is read about a company the user cannot
        // reach.
        if (!await acceso.PuedeAsync(empresaId, ct))
        {
            return null;
        }

        var proveedores = await _servicio.ProveedoresAsync(empresaId, incluirHistorico, ct);
        // The revision is not filtered by company. InformacionAl is the date of the latest
        // successful revision overall, or null if none has succeeded yet.
        var revision = await _servicio.UltimaExitosaAsync(ct);

        // The spread copies the projected suppliers into a list, so the result does not run the
        // query again when read.
        return new ListaEfosMcp(
            empresaId,
            incluirHistorico,
            revision?.InformacionAl,
            [.. proveedores.Select(p => new ProveedorEfosMcp(
                p.Rfc,
                p.Nombre,
                TextoSituacion(p.Situacion),
                p.PublicacionSat,
                p.PublicacionDof,
                p.Resumen.Facturas,
                p.Resumen.TotalMxn,
                p.Resumen.IvaMxn,
                p.Resumen.SinTipoCambio,
                TextoEstado(p.EstadoPendiente)))]);
    }

    /// <summary>Directamente del enum: así el asistente conserva el significado preciso.</summary>
    public static string TextoSituacion(SituacionEfos s) => s switch
    {
        SituacionEfos.Presunto => "presunto",
        SituacionEfos.Definitivo => "definitivo",
        SituacionEfos.Desvirtuado => "desvirtuado",
        _ => "sentencia favorable",
    };

    /// <summary>
    /// A missing pending item and any unlisted state both give null.
    /// </summary>
    private static string? TextoEstado(EstadoPendiente? e) => e switch
    {
        EstadoPendiente.Abierto => "abierto",
        EstadoPendiente.ResueltoPorUsuario => "resuelto",
        EstadoPendiente.Cerrado => "cerrado",
        _ => null,
    };
}
