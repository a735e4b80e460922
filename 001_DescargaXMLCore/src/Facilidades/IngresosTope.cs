using System.Collections.Generic;

namespace DescargaXML.Core.Facilidades
{
    /// <summary>Lo que el SAT compara contra un tope: el ingreso, en moneda nacional y sin
    /// impuestos. null mientras el ejercicio anterior no tenga ningún comprobante.</summary>
    public sealed record IngresosTope(decimal? EjercicioAnterior, IReadOnlyList<decimal> MesesActual);
}
