using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Orden de exportación en segundo plano. Inmutable y serializable.
/// </summary>
public sealed record MetaExportacion(
    Guid Id,
    string Usuario,
    IReadOnlyList<int> EmpresaIds,
    DateTime FechaInicio,
    DateTime FechaFin,
    ContenidoExportacion Contenido,
    int Corte,
    int TotalCfdi,
    int TotalPaquetes,
    DateTime CreadaUtc)
{
    /// <summary>
    /// A null list, such as one read from JSON, becomes empty, so Filtro never receives null.
    /// </summary>
    public IReadOnlyList<int> EmpresaIds { get; init; } = EmpresaIds ?? Array.Empty<int>();

    /// <summary>
    /// Tipos incluidos en el tramo exportado. Todas por defecto.
    /// </summary>
    public SeleccionLista Tipos { get; init; } = SeleccionLista.Todas;

    /// <summary>
    /// Sentido de los CFDI seleccionados.
    /// </summary>
    public SentidoFiltro Sentido { get; init; }

    /// <summary>
    /// Filtro is rebuilt from the stored fields on every read and kept out of JSON. Tipos and
    /// Sentido are init-only, so they're copied in after construction.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public FiltroExportacion Filtro => new(EmpresaIds, FechaInicio, FechaFin, Contenido)
    {
        Tipos = Tipos,
        Sentido = Sentido,
    };
}

/// <summary>
/// Estado de un paquete dentro de una exportación en curso.
/// </summary>
public sealed record EstadoPaquete(
    int Numero,
    bool Listo,
    int PrimerCfdi,
    int UltimoCfdi);

/// <summary>
/// Estado de una exportación en segundo plano: la orden, sus paquetes
/// y, si el trabajo no terminó bien, la descripción del fallo en
/// <see cref="Error"/>.
/// </summary>
public sealed record EstadoExportacion(
    MetaExportacion Meta,
    IReadOnlyList<EstadoPaquete> Paquetes,
    string? Error);
