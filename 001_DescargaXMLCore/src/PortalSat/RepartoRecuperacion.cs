using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Reparto de los grupos con recuperables pendientes en un plan de fondo.
/// Los tipos se recorren en el orden fijo de la primera descarga; dentro de
/// cada tipo, del ejercicio más reciente al más antiguo.
/// </summary>
public static class RepartoRecuperacion
{
    /// <summary>Arma los renglones del plan y asigna a cada uno su fecha según
    /// el reparto por día.</summary>
    public static IReadOnlyList<RenglonPlan> Calcular(
        IReadOnlyCollection<GrupoRecuperacion> grupos, DateOnly hoy, int porDia = 3)
    {
        // Groups with zero or negative recuperables are dropped, so an empty input gives an empty
        // plan.
        var recuperables = grupos.Where(g => g.Recuperables > 0).ToList();
        var crudos = new List<(TipoDocumentoPortalSat Tipo, int? Eje, int? Mes, int? Desde, int? Hasta)>();

        foreach (var tipo in RepartoPrimeraDescarga.OrdenFijo)
        {
            var del = recuperables.Where(g => g.Tipo == tipo)
                .OrderByDescending(g => g.Ejercicio ?? int.MinValue).ToList();
            if (del.Count == 0) continue;

            switch (tipo)
            {
                case TipoDocumentoPortalSat.DeclaracionAnual:
                    // Un solo renglón que abarca del ejercicio más antiguo al
                    // más reciente.
                    int mxA = del.Max(g => g.Ejercicio!.Value), mnA = del.Min(g => g.Ejercicio!.Value);
                    // The oldest year goes in the Mes slot. For 2021–2023 the row is (2023, 2021,
                    // 0, 0); a single year leaves it null. A null year here throws.
                    crudos.Add((tipo, mxA, mnA >= mxA ? null : mnA, 0, 0)); break;
                case TipoDocumentoPortalSat.DeclaracionMensual:
                case TipoDocumentoPortalSat.Diot:
                    // Cada grupo es su propio renglón, con su rango de periodos.
                    foreach (var g in del)
                        crudos.Add((tipo, g.Ejercicio, null, g.PeriodoDesde, g.PeriodoHasta));
                    break;
                case TipoDocumentoPortalSat.ContabilidadElectronica:
                case TipoDocumentoPortalSat.VisorSat:
                    // Un renglón por ejercicio, sin periodos.
                    foreach (var g in del)
                        crudos.Add((tipo, g.Ejercicio, null, null, null));
                    break;
                default:
                    // Any other type gets one row, however many groups it has.
                    crudos.Add((tipo, null, null, null, null)); break;
            }
        }

        // The index runs across the whole plan, so the type order decides each row's day.
        return crudos.Select((r, i) => new RenglonPlan(r.Tipo, r.Eje, r.Mes, r.Desde, r.Hasta, i,
            RepartoPrimeraDescarga.Reparto(hoy, i, porDia))).ToList();
    }
}
