namespace DescargaXML.Core.PortalSat;

/// <summary>Qué camino se siguió: el alta o la recuperación de lo que faltaba</summary>
public enum OrigenPlanPortal
{
    Alta = 0,
    Recuperacion = 1
}

/// <summary>Estado del intento dentro de esa corrida</summary>
public enum ResultadoIntentoPortal
{
    /// <summary>
    /// Exitoso is zero here, unlike EstadoIntentoPortalSat, where it is 2.
    /// </summary>
    Exitoso = 0,
    Fallido = 1,
    EnCurso = 2
}
