/*
 * Links a CFDI UUID to an accounting entry. PeriodoTexto zero-pads, so Ejercicio 123 and Periodo 7
 * give "0123-07".
 */
namespace DescargaXML.Core.Servicios;

public sealed record PolizaCfdi(string Uuid, int Ejercicio, int Periodo, string TipoPoliza, int Folio, DateTime? Fecha, string? Concepto)
{
    public string PeriodoTexto => $"{Ejercicio:D4}-{Periodo:D2}";
    public string Etiqueta => $"{TipoPoliza} {Folio} · {PeriodoTexto}";
}
