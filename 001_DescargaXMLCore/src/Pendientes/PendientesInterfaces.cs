namespace DescargaXML.Core.Pendientes;

/// <summary>Empresas a las que el usuario tiene acceso, para acotar la lista de pendientes</summary>
public interface IEmpresasDelUsuario
{
    /// <summary>
    /// usuarioId is nullable, so callers can ask without a user.
    /// </summary>
    Task<IReadOnlyList<int>> IdsAsync(int? usuarioId, CancellationToken ct);
}

/// <summary>Fuente de pendientes de la instalación</summary>
public interface IFuenteInstalacion
{
    /// <summary>Las claves de esta fuente</summary>
    IReadOnlyCollection<(Dominio.TipoPendiente Tipo, string Clave)> Claves { get; }

    /// <summary>
    /// Today's date in Mexico comes from the caller, not from a clock read here.
    /// </summary>
    Task<IReadOnlyList<PendienteInstalacionDetectado>> DetectarAsync(DateOnly hoyMexico, CancellationToken ct);
}

/// <summary>Un fragmento de la detección de pendientes de una empresa</summary>
public interface IFuentePendientes
{
    Dominio.FuentePendientes Fuente { get; }
    /// <summary>
    /// Gets the same caller-supplied hoyMexico as the installation sources.
    /// </summary>
    Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(Dominio.Empresa empresa, DateOnly hoyMexico, CancellationToken ct);
}
