using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Cfdi
{
    /// <summary>
    /// Un traslado declarado en un concepto del estado de cuenta.
    /// </summary>
    public sealed record TrasladoCombustible(
        string Impuesto,
        decimal? TasaOCuota,
        decimal Importe);

    /// <summary>
    /// Un concepto de consumo de combustible registrado ante el SAT.
    /// </summary>
    public sealed record ConsumoCombustible(
        string? Identificador,
        string RfcEstacion,
        string ClaveEstacion,
        string TipoCombustible,
        string? NombreCombustible,
        string? FolioOperacion,
        DateTime? Fecha,
        decimal Cantidad,
        decimal ValorUnitario,
        decimal Importe,
        IReadOnlyList<TrasladoCombustible> Traslados)
    {
        /// <summary>
        /// Only traslados with tax code "002" count here. Total adds every traslado, so Total minus
        /// Importe can exceed Iva.
        /// </summary>
        public decimal Iva => Traslados.Where(t => t.Impuesto == "002").Sum(t => t.Importe);

        public decimal Total => Importe + Traslados.Sum(t => t.Importe);
    }

    /// <summary>
    /// Un estado de cuenta de combustible completo.
    ///
    /// La suma de los consumos debe cuadrar con los totales que el propio comprobante
    /// declara, dentro de la tolerancia.
    /// </summary>
    public sealed record EstadoCuentaCombustible(
        string Version,
        string? NumeroDeCuenta,
        decimal? SubTotalDeclarado,
        decimal? TotalDeclarado,
        IReadOnlyList<ConsumoCombustible> Consumos)
    {
        /// <summary>Tolerancia de redondeo al comparar con los totales declarados.</summary>
        public const decimal Tolerancia = 1.00m;

        public int NumeroConsumos => Consumos.Count;

        public decimal SumaImportes => Consumos.Sum(c => c.Importe);

        /// <summary>
        /// This counts every traslado regardless of tax code, unlike Iva.
        /// </summary>
        public decimal SumaTraslados => Consumos.Sum(c => c.Traslados.Sum(t => t.Importe));

        public decimal Iva => Consumos.Sum(c => c.Iva);

        /// <summary>
        /// A missing declared value skips its check, so both null gives true. The bound is
        /// inclusive: a sum of 999.00 against a declared 1000.00 still passes.
        /// </summary>
        public bool Cuadra =>
            (SubTotalDeclarado is null || Math.Abs(SumaImportes - SubTotalDeclarado.Value) <= Tolerancia) &&
            (TotalDeclarado is null || Math.Abs(SumaImportes + SumaTraslados - TotalDeclarado.Value) <= Tolerancia);

        /// <summary>
        /// The declared value wins even when Cuadra is false.
        /// </summary>
        public decimal Subtotal => SubTotalDeclarado ?? SumaImportes;

        public decimal Total => TotalDeclarado ?? (SumaImportes + SumaTraslados);
    }
}
