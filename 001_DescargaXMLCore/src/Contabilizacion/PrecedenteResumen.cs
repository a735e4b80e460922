namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Lo que el sistema APRENDIÓ de un precedente: sus líneas ya agrupadas por papel contable, con sus
/// metadatos que solo aplican en conjunto (<see cref="TieneBanco"/>, <see cref="ImportesNegativos"/>).
/// </summary>
/// <param name="TipoPoliza">Tipo de póliza del precedente.</param>
/// <param name="Folio">N° de póliza del XML; null si no lo trajo. Solo informativo para el operador.</param>
/// <param name="Periodo">Año-mes del XML (<c>2025-11</c>); <c>null</c> si la póliza no lo traía.</param>
/// <param name="Cuentas">
/// <b>Una entrada por PAPEL</b> — nunca una lista de cuentas planas.
/// </param>
/// <param name="NoClasificadas">
/// Cuentas de la póliza que ningún papel del diccionario determina, en orden.
/// </param>
/// <param name="TieneBanco">Si alguna línea resolvió contra un papel de banco.</param>
/// <param name="ImportesNegativos">Si alguna línea trae importes negativos.</param>
public sealed record PrecedenteResumen(
    string TipoPoliza,
    int? Folio,
    string? Periodo,
    IReadOnlyList<CuentaPorPapel> Cuentas,
    IReadOnlyList<CuentaPrecedente> NoClasificadas,
    bool TieneBanco,
    bool ImportesNegativos,
    string? RfcParecido = null);
