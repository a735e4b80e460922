using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Validaciones;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Fachada del Centro de Validaciones para el servidor MCP: expone en texto el resumen y el detalle de los
/// hallazgos, reusando <c>ServicioValidaciones.EvaluarAsync</c>. Solo lee; no marca nada como revisado.
/// </summary>
public sealed class FachadaValidacionesMcp
{
    /// <summary>Hallazgos máximos por validación que el <c>detalle</c> devuelve en UNA sola sesión.</summary>
    public const int TopeHallazgos = 200;

    private AppDbContext _db;
    private ServicioValidaciones _validaciones;

    public FachadaValidacionesMcp(AppDbContext db, ServicioValidaciones servicio)
    {
        _db = db;
        _validaciones = servicio;
    }

    /// <summary>
    /// Conteo de hallazgos por clave de validación aplicable al lado indicado: pendientes y revisados del
    /// periodo pedido y del ejercicio completo.
    /// </summary>
    /// <remarks>
    /// <c>null</c> ⇔ el usuario no tiene acceso a <paramref name="empresaId"/>.
    /// </remarks>
    public async Task<ResumenValidacionesMcp?> ResumenAsync(
        int? usuarioId, int empresaId, int ejercicio, int? mes, LadoCfdi lado, CancellationToken ct)
    {
        // Access is checked before evaluating, so a null result means no access, never an empty
        // evaluation.
        if (!await new AccesoEmpresas(_db, usuarioId).PuedeAsync(empresaId, ct))
            return null;

        var evaluadas = await _validaciones.EvaluarAsync(empresaId, ejercicio, ct);

        var claves = evaluadas
            .Where(r => r.Validacion.Aplica(lado))
            .Select(r =>
            {
                var enLado = r.Hallazgos.Where(h => h.Hallazgo.Lado == lado).ToList();
                // Pending findings for the whole year, ignoring mes; the year's reviewed count is
                // the remainder. With 10 findings on this side and 3 reviewed, this is 7.
                int total = enLado.Count(h => h.Revision == null);
                // With no month the period is the whole year, so both pairs of counts match.
                var delPeriodo = DelPeriodo(enLado, mes).ToList();
                int pendientes = delPeriodo.Count(h => h.Revision == null);

                // Any notice level other than Error is reported as "no deducible".
                return new ClaveValidacionMcp(
                    r.Validacion.Clave, r.Validacion.Nombre, r.Validacion.Descripcion,
                    r.Validacion.Aviso == AvisoValidacion.Error ? "error" : "no deducible",
                    r.SinConstancia, pendientes, delPeriodo.Count - pendientes, total, enLado.Count - total);
            })
            .ToList();

        return new ResumenValidacionesMcp(empresaId, ejercicio, mes, lado.ToString(), claves);
    }

    /// <summary>
    /// Detalle paginado de una validación concreta: los CFDI con hallazgo del lado y periodo indicados,
    /// filtrados por <paramref name="revisados"/> (los ya revisados o los pendientes).
    /// </summary>
    /// <remarks>
    /// <c>null</c> ⇔ el usuario no tiene acceso a <paramref name="empresaId"/>.
    /// </remarks>
    public async Task<DetalleValidacionMcp?> DetalleAsync(
        int? usuarioId, int empresaId, string clave, int ejercicio, int? mes, LadoCfdi lado, bool revisados, CancellationToken ct)
    {
        if (!await new AccesoEmpresas(_db, usuarioId).PuedeAsync(empresaId, ct))
            return null;

        // Resolved before evaluating so the non-applicable response still carries a name; an
        // unknown key falls back to itself.
        string nombre = CatalogoValidaciones.Buscar(clave)?.Nombre ?? clave;

        var evaluadas = await _validaciones.EvaluarAsync(empresaId, ejercicio, ct);
        // A key that exists but does not apply to this side is treated the same as a missing one.
        var resultado = evaluadas.FirstOrDefault(r => r.Validacion.Clave == clave && r.Validacion.Aplica(lado));

        if (resultado is null)
            return new DetalleValidacionMcp(empresaId, clave, nombre, lado.ToString(), ejercicio, mes, revisados, false, 0,
                Array.Empty<HallazgoValidacionMcp>());

        var delFiltro = DelPeriodo(resultado.Hallazgos.Where(h => h.Hallazgo.Lado == lado), mes)
            .Where(h => revisados ? h.Revision is not null : h.Revision is null)
            .ToList();

        // Only the first TopeHallazgos, in the order the evaluation returns them. Total below
        // stays untopped, so 250 matches give 200 items and Total 250.
        var paginados = delFiltro.Take(TopeHallazgos)
            .Select(h => new HallazgoValidacionMcp(
                h.Hallazgo.CfdiId, h.Hallazgo.Uuid, h.Hallazgo.FechaFlujo, h.Hallazgo.Tipo, h.Hallazgo.Serie,
                h.Hallazgo.Folio, h.Hallazgo.RfcContraparte, h.Hallazgo.NombreContraparte, h.Hallazgo.TotalMxn,
                h.Hallazgo.Detalle, h.Revision is not null, h.Revision?.Usuario, h.Revision?.RevisadoUtc, h.Revision?.Comentario))
            .ToList();

        return new DetalleValidacionMcp(empresaId, clave, resultado.Validacion.Nombre, lado.ToString(), ejercicio,
            mes, revisados, true, delFiltro.Count, paginados);
    }

    /// <summary>Filtra por el mes de la fecha de flujo; sin mes, devuelve todos los hallazgos.</summary>
    private static IEnumerable<HallazgoConRevision> DelPeriodo(IEnumerable<HallazgoConRevision> hallazgos, int? mes)
        => mes is null ? hallazgos : hallazgos.Where(h => h.Hallazgo.FechaFlujo.Month == mes.Value);
}
