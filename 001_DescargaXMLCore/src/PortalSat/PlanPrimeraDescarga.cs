namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Plan de la primera descarga: sus renglones por portal. Sigue vivo mientras algún
/// renglón esté pendiente, cargando o pausado.
/// </summary>
public sealed record PlanPrimeraDescarga(IReadOnlyList<PrimeraDescargaPortal> Renglones)
{
    /// <summary>
    /// An empty list is not alive; any state other than these three ends the plan.
    /// </summary>
    public bool Vivo => Renglones.Any(r => r.Estado
        is EstadoPrimeraDescarga.Programado
        or EstadoPrimeraDescarga.Solicitado
        or EstadoPrimeraDescarga.Pausado);
}
