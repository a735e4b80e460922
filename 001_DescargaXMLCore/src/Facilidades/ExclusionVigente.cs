namespace DescargaXML.Core.Facilidades
{
    /// <summary>La exclusión vigente de una obligación con la etiqueta que muestra la tarjeta.</summary>
    public sealed record ExclusionVigente(
        ObligacionEvaluada Obligacion,
        int Ejercicio,
        string Etiqueta,
        string? Nota,
        int? ReactivadaDesdeMes);
}
