using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>Un responsable candidato del tablero: su identidad, su equipo y las empresas de su alcance.</summary>
/// <param name="Nombre">El nombre completo, ya resuelto — para no cargar las tablas enteras en memoria.</param>
/// <param name="EquipoId">null = sin equipo asignado.</param>
/// <param name="Empresas">Las personas sin alcance dan una lista vacía, no <c>null</c>: el consumidor
/// nunca se ha de ver obligado a tratarlas aparte.</param>
public sealed record CandidatoResponsable(int Id, string Nombre, int? EquipoId, string Equipo, IReadOnlyList<int> Empresas);

/// <summary>Una celda del tablero (empresa × columna).</summary>
/// <param name="Maxima">null si la celda está a cero.</param>
public sealed record CeldaTablero(int Cantidad, SeveridadPendiente? Maxima);

/// <summary>Una fila del tablero: una empresa y su estado.</summary>
/// <param name="Pospuestos">Los ocultos por defecto que quedan a la vista por el filtro.</param>
/// <param name="ActualizadoUtc">null = todavía nunca evaluada.</param>
/// <param name="FuentesConError">Las fuentes que <b>no</b> se evaluaron o fallaron:
/// el tablero lo avisa en vez de mostrar una cifra que parece completa.</param>
public sealed record FilaTablero(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    IReadOnlyDictionary<ColumnaTablero, CeldaTablero> Celdas,
    int Total,
    SeveridadPendiente? Maxima,
    int Pospuestos,
    DateTime? ActualizadoUtc,
    IReadOnlyList<string> FuentesConError);

/// <summary>Resumen de una lista o de un tablero: el <c>Total</c>, los <c>Altos</c> y si ya fue
/// <c>Evaluada</c>.</summary>
public sealed record ResumenPendientes(int Total, int Altos, bool Evaluada);
