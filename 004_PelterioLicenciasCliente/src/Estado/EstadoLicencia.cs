namespace Pelterio.Licencias.Cliente.Estado;

/// <summary>Nivel alto del estado de la licencia local.</summary>
public enum EstadoLicencia
{
    /// <summary>
    /// This is only the coarse level. Branch on MotivoLicencia when the level alone cannot decide.
    /// </summary>
    Vigente,
    EnGracia,
    Bloqueada,
}

/// <summary>
/// Motivo concreto del estado. Es decisión de la app saber si un
/// <see cref="ExcesoEmpresas"/> advierte o bloquea.
/// </summary>
public enum MotivoLicencia
{
    Ninguno,
    SinActivar,
    Vencida,
    SinRenovacion,
    ExcesoEmpresas,
    FirmaInvalida,
    HuellaDistinta,
    Revocada,
    EquipoLiberado,
    Exento,
    SinRegistro,
}
