namespace DescargaXML.Core.Reportes;

/// <summary>
/// Un movimiento del detalle del mayor que la revisión señala: el criterio que lo encuadró, su
/// gravedad, la base de la que sale, la cuenta, el importe y la explicación del por qué.
/// </summary>
public sealed record HallazgoContable(
    string Criterio,
    GravedadHallazgo Gravedad,
    string Base,
    string CuentaCodigo,
    string CuentaNombre,
    decimal? Importe,
    string Explicacion,
    string? Periodo = null);

/// <summary>
/// Un criterio de la revisión y cuántos movimientos encuadraron en él — a cero también, para que
/// el dueño de la cuenta vea qué se comprobó y qué no. No lleva el detalle.
/// <para><c>Gravedad</c> es la etiqueta que usa el criterio para cada hallazgo que encuentra: el
/// sistema la reporta tal cual se la da, sin decidir nada.</para>
/// </summary>
public sealed record CriterioRevisado(string Clave, string Nombre, string Gravedad, int Hallazgos);

/// <summary>
/// Resultado de la revisión: el estado, los avisos, los movimientos señalados con su gravedad
/// (<see cref="GravedadHallazgo"/>), el criterio y el por qué de cada uno, y el tablero de los
/// criterios.
/// </summary>
public sealed class ResultadoRevisionContable
{
    /// <summary>Qué permitió revisar: <c>Ok</c>, o el impedimento. El <c>Mensaje</c> lo explica.</summary>
    public EstadoEstadosFinancieros Estado { get; init; }

    /// <summary>Lo que el sistema le dice al dueño de la cuenta: por qué no se pudo revisar o qué se revisó y qué hay que mirar.</summary>
    public string? Mensaje { get; init; }

    /// <summary>Entre qué fechas se revisa, y cuántos meses son; <see langword="null"/> cuando no se conoce.</summary>
    public RangoMeses? Rango { get; init; }

    /// <summary>Qué información hace falta cargar o traer para poder hacerle una revisión al libro.</summary>
    public IReadOnlyList<AvisoEstados> Avisos { get; init; } = [];

    /// <summary>La base que se usó en la revisión; <see langword="null"/> cuando no se revisó nada.</summary>
    public string? BaseUsada { get; init; }

    /// <summary>Las bases entre las que se puede elegir cuando no hay base única.</summary>
    public IReadOnlyList<BaseParaElegir> BasesParaElegir { get; init; } = [];

    /// <summary>Si la revisión se alcanzó a hacer; en los demás casos queda pendiente de decidir.</summary>
    public bool Revisada => Estado == EstadoEstadosFinancieros.Ok;

    /// <summary>Los movimientos señalados, con el criterio que los encuadró y por qué.</summary>
    public IReadOnlyList<HallazgoContable> Hallazgos { get; init; } = [];

    /// <summary>Cómo quedó cada criterio en la revisión, con los hallazgos de cada uno.</summary>
    public IReadOnlyList<CriterioRevisado> Criterios { get; init; } = [];
}
