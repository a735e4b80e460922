using System.Collections.Generic;
using System.Linq;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Resultado completo de la lectura para el cruce AD-04: el estado de la
/// lectura más las cifras ya consolidadas que pinta el reporte.
/// </summary>
/// <param name="Estado">Cómo terminó la lectura: el código de
/// <c>DescargaXML.Core.Reportes.EstadoLecturaCruce</c> que sabe pintar.</param>
/// <param name="Mensaje">Texto para la línea de estado del panel.</param>
/// <param name="Rango">El rango efectivamente leído (lo que guarda el panel para
/// que el reporte salga del mismo rango).</param>
/// <param name="BasesLeidas">Qué base(s) AD-04 se leyeron: el panel muestra esta
/// declaración en vez de asumir cuál fue.</param>
/// <param name="AvisosBases">Qué no dio el valor en cada base AD-04 leída en este
/// corte — el reporte y el panel lo muestran con claridad.</param>
/// <param name="Avisos">Los hallazgos de la lectura.</param>
public sealed record ResultadoCruce(
    EstadoLecturaCruce Estado,
    string Mensaje,
    RangoCruce Rango,
    IReadOnlyList<string> BasesLeidas,
    IReadOnlyList<AvisoBaseContable> AvisosBases,
    IReadOnlyList<AvisoCruce> Avisos,
    IReadOnlyList<CuentaAuxiliarCruce> Cuentas,
    IReadOnlyList<CfdiCruce> Cfdis,
    IReadOnlyList<MovimientoCruce> MovimientosSinUuid,
    IReadOnlyList<UuidDesconocidoCruce> UuidsDesconocidos,
    ResumenCruce Resumen)
{
    /// <summary>Verdadero solo cuando la lectura se completó: las cifras de la base
    /// están disponibles y los totales tienen confianza.</summary>
    public bool TieneCifras => Estado == EstadoLecturaCruce.Ok;

    /// <summary>Resultado sin cifras de base contable (la lectura no pudo completarse);
    /// solo conserva los avisos de las bases, si los hay.</summary>
    public static ResultadoCruce SinCifras(
        EstadoLecturaCruce estado,
        string mensaje,
        RangoCruce rango,
        IReadOnlyList<AvisoBaseContable>? avisosBases = null) => new(
            estado,
            mensaje,
            rango,
            [],
            avisosBases ?? [],
            [],
            [],
            [],
            [],
            [],
            ResumenCruce.Vacio);
}

/// <summary>
/// Cifras ya consolidadas de un cruce: el resumen por grupo contable, los totales
/// por estado de CFDI y los conteos de avisos. Van en el resultado para que el
/// reporte y el panel pinten exactamente las mismas cifras sin recalcular.
/// </summary>
/// <param name="Grupos">Un renglón por grupo contable (Activo, Capital, Resultados…).</param>
/// <param name="CuentasAuxiliar">Cuentas de la base AD-04.</param>
/// <param name="CuentasSinCuadrar">De ellas, las cuyos pólizas no cuadran.</param>
/// <param name="MovimientosAuxiliar">Pólizas (movimientos) leídos del AD-04.</param>
/// <param name="Cfdis">Conteo y monto de los CFDI del Add-On por estado.</param>
/// <param name="MovimientosSinUuid">Pólizas sin CFDI asociado.</param>
/// <param name="CargosSinUuid">Suma de cargos de esas pólizas.</param>
/// <param name="AbonosSinUuid">Suma de abonos de esas pólizas.</param>
/// <param name="UuidDesconocidos">UUID en pólizas que el Add-On no conoce (conteo absoluto).</param>
/// <param name="Cancelados">CFDI que figuran como cancelados.</param>
/// <param name="SinXml">CFDI marcados "XML falta" en el Add-On.</param>
/// <param name="SoloEnAdd">CFDI en el Add-On pero sin póliza.</param>
/// <param name="UuidRenglones">UUID único que toca cada renglón por grupo
/// (<see cref="TotalGrupoCruce.UuidsUnicos"/>).</param>
public sealed record ResumenCruce(
    IReadOnlyList<TotalGrupoCruce> Grupos,
    int CuentasAuxiliar,
    int CuentasSinCuadrar,
    int MovimientosAuxiliar,
    IReadOnlyList<TotalCfdiCruce> Cfdis,
    int MovimientosSinUuid,
    decimal CargosSinUuid,
    decimal AbonosSinUuid,
    int UuidDesconocidos,
    int Cancelados,
    int SinXml,
    int SoloEnAdd,
    int UuidRenglones = 0)
{
    /// <summary>Resumen vacío para cuando la lectura no pudo completarse.</summary>
    public static readonly ResumenCruce Vacio = new(
        System.Array.Empty<TotalGrupoCruce>(), 0, 0, 0,
        System.Array.Empty<TotalCfdiCruce>(), 0, 0m, 0m, 0, 0, 0, 0);

    /// <summary>Total de CFDI en el Add-On: la suma de los conteos por estado.</summary>
    public int CfdiTotal => Cfdis.Sum(t => t.Conteo);

    /// <summary>Conteo de CFDI con el estado indicado.</summary>
    public int CfdiConEstado(EstadoCruceCfdi estado) =>
        Cfdis.Where(t => t.Estado == estado).Sum(t => t.Conteo);
}
