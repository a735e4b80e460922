using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Un mes del ejercicio base cuyas descargas del tipo indicado no cubren el periodo.
/// </summary>
public sealed record MesFaltante(int Anio, int Mes, Dominio.TipoSolicitud Tipo);

/// <summary>
/// La propuesta del factor de actualización. <see cref="Factor"/> solo viene
/// calculado si no falta ningún mes; si falta alguno se entrega la lista en vez
/// de un número, porque un factor hecho con meses en blanco es peor que no tener
/// factor.
/// </summary>
public sealed record FactorAnualPropuesto(
    int EjercicioBase,
    IReadOnlyList<MesFaltante> Faltantes,
    decimal? Factor,
    decimal Numerador,
    decimal Denominador);

/// <summary>
/// Propone el factor que el usuario luego confirma. El numerador y el
/// denominador se calculan mes por mes del ejercicio base y se suman.
/// </summary>
public sealed class ServicioFactorAnualIva
{
    private readonly AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;

    public ServicioFactorAnualIva(AppDbContext db, ServicioDeterminacionIva determinacion)
    {
        _db = db;
        _determinacion = determinacion;
    }

    /// <summary>
    /// Los meses del ejercicio cuyas descargas no cubren el periodo completo.
    /// </summary>
    public async Task<IReadOnlyList<MesFaltante>> MesesFaltantesAsync(
        int empresaId, int ejercicio, CancellationToken ct)
        => await CoberturaDescargasIva.MesesFaltantesAsync(
            _db, empresaId, ejercicio, Enumerable.Range(1, 12).ToList(), ct);

    /// <summary>
    /// Propone el factor del ejercicio <paramref name="ejercicio"/>, a partir de
    /// los datos del ejercicio <c>ejercicio - 1</c>. No hay factor si falta algún
    /// mes o si el denominador no es positivo.
    /// </summary>
    public async Task<FactorAnualPropuesto> ProponerAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        // The factor for year N is built from the figures of year N - 1.
        var ejercicioBase = ejercicio - 1;

        var faltantes = await MesesFaltantesAsync(empresaId, ejercicioBase, ct);

        decimal num = 0, den = 0;
        // All twelve months are summed even when some are missing, so the totals still reach the
        // caller alongside the missing list.
        for (var mes = 1; mes <= 12; mes++)
        {
            var (n, d) = await _determinacion.NumeradorYDenominadorAsync(
                empresaId, ejercicioBase, mes, ct);
            num += n;
            den += d;
        }

        // No factor when any month is missing or den is zero or negative, which also keeps the
        // division from running on zero. Math.Round rounds midpoints to even by default. For
        // example, 850000 / 1000000 gives 0.850000.
        decimal? factor = faltantes.Count == 0 && den > 0
            ? Math.Round(num / den, 6)
            : null;

        return new FactorAnualPropuesto(ejercicioBase, faltantes, factor, num, den);
    }
}
