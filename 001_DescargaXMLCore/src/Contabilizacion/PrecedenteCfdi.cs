using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// La clasificación conocida de un CFDI ya contabilizado: las cuentas con las que se usó por
/// cada papel que le apliquen, las que su póliza usaba para papeles del listado, y si su póliza
/// incluía cuenta de banco.
/// </summary>
public sealed record PrecedenteCfdi(
    string Uuid,
    PolizaCfdi Origen,
    IReadOnlyDictionary<PapelAsignado, CuentaPrecedente> Cuentas,
    IReadOnlyList<CuentaPrecedente> NoClasificadas,
    bool TieneBanco,
    bool ImportesNegativos = false,
    FuenteParecido? Parecido = null);
