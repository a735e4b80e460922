using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// Un renglón del plan de la primera descarga, ya con el texto de la pantalla.
/// </summary>
public sealed record FilaAvance(
    int RenglonId,
    string Documento,
    string Anio,
    string Dia,
    string Estado,
    string ClaseEstado,
    bool Reintentable,
    string? Liga);

/// <summary>
/// Lo que muestra la pantalla de la primera descarga.
/// </summary>
public sealed record AvancePrimeraDescarga(
    int EmpresaId,
    bool Alta,
    IReadOnlyList<FilaAvance> Filas,
    bool Pausado,
    OrigenPlanPortal Origen = OrigenPlanPortal.Alta)
{
    /// <summary>
    /// Null rather than "false", so the value is left out of a route instead of being sent as
    /// false.
    /// </summary>
    public string? RutaAlta => Alta ? "true" : null;

    public string TextoOrigen => PrimeraDescargaTexto.Origen(Origen);

    /// <summary>
    /// Only a failed row can be retried and only a ready row gets a link. One switched-off row
    /// marks the whole plan as paused. The origin is taken from the first row alone, and an empty
    /// plan gives Alta.
    /// </summary>
    public static AvancePrimeraDescarga Desde(int empresaId, bool alta, IReadOnlyList<PrimeraDescargaPortal> renglones, DateOnly hoy)
        => new(
            empresaId,
            alta,
            renglones
                .Select(r => new FilaAvance(
                    r.Id,
                    PrimeraDescargaTexto.Documento(r.TipoDocumento),
                    PrimeraDescargaTexto.Anio(r.TipoDocumento, r.Ejercicio, r.EjercicioDesde, r.PeriodoDesde, r.PeriodoHasta, hoy.Year),
                    PrimeraDescargaTexto.Dia(r.Dia, hoy),
                    PrimeraDescargaTexto.Estado(r.Estado),
                    PrimeraDescargaTexto.ClaseEstado(r.Estado),
                    r.Estado == EstadoPrimeraDescarga.Fallido,
                    r.Estado == EstadoPrimeraDescarga.Hecho ? PrimeraDescargaTexto.Liga(r.TipoDocumento, empresaId, r.Ejercicio, hoy.Year) : null))
                .ToList(),
            renglones.Any(r => r.Estado == EstadoPrimeraDescarga.Pausado),
            renglones.FirstOrDefault()?.Origen ?? OrigenPlanPortal.Alta);
}
