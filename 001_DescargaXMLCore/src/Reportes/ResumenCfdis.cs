using System.Collections.Generic;

namespace DescargaXML.Core.Reportes;

public sealed record ResumenCfdis(
    int Total,
    int Emitidos,
    int Recibidos,
    decimal TotalEmitidasMxn,
    decimal TotalRecibidasMxn,
    int SinTipoCambio,
    int Cargados,
    int Pendientes,
    int ErrorDescarga,
    int ErrorCarga,
    int Cancelados,
    decimal MontoCanceladoMxn,
    IReadOnlyList<IvaPorTasa> Iva,
    decimal SubtotalEmitidasMxn = 0m,
    decimal SubtotalRecibidasMxn = 0m,
    int SubtotalSinTipoCambio = 0,
    IReadOnlyList<SubtotalPorTipo>? SubtotalesPorTipo = null)
{
    // Propiedades calculadas, fuera de los parámetros posicionales del record
    public int? PorcentajeCargado
    {
        get
        {
            // Floor rounds down, so 2 loaded out of 3 gives 66, and 100 appears only when nothing
            // is pending or in error.
            var descargados = Cargados + Pendientes + ErrorDescarga + ErrorCarga;
            if (descargados == 0) return null; // rama N/A (evita división entre cero)
            return (int)Math.Floor(Cargados * 100m / descargados);
        }
    }

    // Suma del IVA de todas las tasas: trasladado (emitidas) y acreditable (recibidas)
    public decimal IvaTrasladado => Iva.Sum(t => t.IvaEmitidas);
    public decimal IvaAcreditable => Iva.Sum(t => t.IvaRecibidas);
}
