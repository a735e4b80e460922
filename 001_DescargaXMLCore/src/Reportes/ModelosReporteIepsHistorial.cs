/*
 * Turns a domain CFDI concept into a report row by copying its scalar fields and keeping only the
 * tax lines whose type is "Traslado" and whose tax code is "003".
 */
namespace DescargaXML.Core.Reportes
{
    public sealed record ImpuestoIepsHistorial(
        string Tipo,
        string Impuesto,
        string TipoFactor,
        decimal? TasaOCuota,
        decimal? Importe);

    public sealed class ConceptoIepsHistorial
    {
        public int Id { get; init; }
        public int CfdiDescargadoId { get; init; }
        public string ClaveProdServ { get; init; } = default!;
        public string ClaveUnidad { get; init; } = default!;
        public decimal Cantidad { get; init; }
        public decimal Importe { get; init; }
        public decimal? Descuento { get; init; }
        public decimal? IepsTrasladado { get; init; }

        /// <summary>
        /// The list has only a getter, so Desde fills it after construction; an object built any
        /// other way starts with an empty list.
        /// </summary>
        public List<ImpuestoIepsHistorial> Impuestos { get; } = new();

        public static ConceptoIepsHistorial Desde(Dominio.CfdiConcepto k)
        {
            var d = new ConceptoIepsHistorial
            {
                Id = k.Id,
                CfdiDescargadoId = k.CfdiDescargadoId,
                ClaveProdServ = k.ClaveProdServ,
                ClaveUnidad = k.ClaveUnidad,
                Cantidad = k.Cantidad,
                Importe = k.Importe,
                Descuento = k.Descuento,
                IepsTrasladado = k.IepsTrasladado
            };
            // Lines that fail either exact string match are dropped. If none match, Impuestos
            // stays empty, but IepsTrasladado keeps the value copied from the source.
            d.Impuestos.AddRange(k.Impuestos.Where(i => i.Tipo == "Traslado" && i.Impuesto == "003")
                .Select(i => new ImpuestoIepsHistorial(i.Tipo, i.Impuesto, i.TipoFactor, i.TasaOCuota, i.Importe)));
            return d;
        }
    }
}
