using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una cuenta leída de la pantalla, antes de resolverla: el código tal como está cargado,
/// el catálogo donde se buscó y, si lo hay, el segmento.
/// </summary>
public sealed record CuentaPedida(string Codigo, string Origen, string? Segmento = null);

/// <summary>
/// Lo que se pidió para armar las pólizas: el mismo criterio para todos los CFDI de la
/// petición (tipo, forma, fecha, concepto y cuentas).
/// </summary>
/// <param name="Uuids">CFDI a armar, uno por UUID.</param>
/// <param name="TipoPoliza">Tipo de póliza al que va la póliza armada.</param>
/// <param name="Forma">Forma pedida; null la resuelve la regla de contabilización.</param>
/// <param name="Fecha">Fecha a asentar; null deriva de cada CFDI.</param>
/// <param name="Concepto">Concepto de la póliza.</param>
/// <param name="Cuentas">Las cuentas pedidas, por papel contable.</param>
/// <param name="CodigoBanco">Código de catálogo del banco.</param>
/// <param name="RepartoGasto">Mapeo ProductoClave SAT → código de cuenta.</param>
/// <param name="TipoPolizaPago">Tipo de póliza de la póliza de pago; opcional.</param>
/// <param name="CuentasNomina">Mapeo código de regla → cuenta pedida, para la nómina.</param>
/// <param name="CodigoProveedor">Código del proveedor; opcional.</param>
/// <param name="CuentasNominaPorDepartamento">Las cuentas de nómina por departamento;
/// <c>null</c> deja el mapeo plano.</param>
public sealed record PeticionPoliza(
    IReadOnlyList<string> Uuids,
    int TipoPoliza,
    FormaPoliza? Forma,
    DateTime? Fecha,
    string Concepto,
    IReadOnlyDictionary<PapelContable, CuentaPedida> Cuentas,
    string CodigoBanco,
    IReadOnlyDictionary<string, string> RepartoGasto,
    int? TipoPolizaPago = null,
    IReadOnlyDictionary<string, CuentaPedida>? CuentasNomina = null,
    string? CodigoProveedor = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, CuentaPedida>>? CuentasNominaPorDepartamento = null);
