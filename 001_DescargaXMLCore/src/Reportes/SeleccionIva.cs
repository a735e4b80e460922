using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Reportes;

/// <summary>La selección de CFDIs del IVA de un mes: una por empresa.</summary>
/// <param name="EmpresaId">Empresa a la que pertenece la selección.</param>
/// <param name="EmpresaRfc">
/// RFC de esa empresa: viaja hasta el lote para poder cruzar el XML de retenciones por él.
/// </param>
/// <param name="Renglones">Los IVA trasladado y retenido de cada CFDI del mes.</param>
public sealed record SeleccionIvaMes(int EmpresaId, string EmpresaRfc, int Anio, int Mes,
    IReadOnlyList<RenglonIvaCfdi> Renglones);

/// <summary>
/// Los CFDIs del cálculo y del conjunto del IVA, un IVA mensual por cada empresa incluida.
/// Es la <b>única</b> selección del IVA: la que recorre el boletín y la que calcula la
/// tarjeta recorren <c>ObtenerConsultaCfdiUseCase</c>, que les pasa la consulta recortada
/// de su periodo y delega en <see cref="SeleccionarIva"/>. Así el conjunto nunca cuenta
/// menos CFDIs que la tarjeta del mismo mes.
/// </summary>
/// <remarks>
/// Una única lista, en lugar de un conjunto del IVA y una selección aparte por cada
/// renglón: las dos ramas usan los mismos CFDIs y el mismo camino para obtenerlos, así que
/// son una misma cosa repetida, y repetirla sería repetir también la regla para decidirlo.
/// Cada rama aprovecha lo que necesita de cada CFDI (la trasladada de los de ingreso, la
/// acreditable de los de egreso).
/// </remarks>
public sealed record SeleccionIva(IReadOnlyList<SeleccionIvaMes> Meses,
    IReadOnlyList<CfdiDescargado> Cfdis)
{
    /// <summary>
    /// Forma anterior, sin los CFDIs: para las pruebas que comprueban el FORMATO del boletín
    /// y no necesitan el listado. Las que comprueban el conjunto usan la principal.
    /// </summary>
    public SeleccionIva(IReadOnlyList<SeleccionIvaMes> meses)
        : this(meses, Array.Empty<CfdiDescargado>())
    {
    }
};
