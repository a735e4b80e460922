using System.Collections.Generic;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una póliza lista para guardarse. Es inmutable por diseño: el resto del pipeline la lee, nadie la
/// modifica, y componerla por reemplazo de la lista de movimientos es casi imposible de olvidar — si se
/// omite, el armado ni compila.
/// </summary>
public sealed record PolizaArmada(
    System.DateTime Fecha,
    int TipoPoliza,
    string Concepto,
    System.Guid Guid,
    FormaPoliza Forma,
    string? CodigoBanco,
    IReadOnlyList<string> Uuids,
    IReadOnlyList<MovimientoArmado> Movimientos,
    IReadOnlyList<ImpuestoArmado> Impuestos,
    IReadOnlyList<DevolucionIvaArmada> DevolucionesIva,
    CausacionIvaArmada? Causacion,
    IReadOnlyList<AsociacionNodoPago> NodosPagoPoliza,
    DocumentoBancarioArmado? DocumentoBancario,
    IReadOnlyList<FaltanteContabilizacion> Faltantes,
    IReadOnlyList<DepartamentoNomina>? Departamentos = null);
