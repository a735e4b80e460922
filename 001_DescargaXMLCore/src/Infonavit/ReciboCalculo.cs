namespace DescargaXML.Core.Infonavit;

/// Snapshot inmutable de un <see cref="ReciboSbc"/> para consumo por el calculador.
/// El binding a SQL filtra por bimestre solapado + Estatus=PROCESADO antes de armarlo.
public sealed record ReciboCalculo(
    DateOnly Inicio,
    DateOnly Fin,
    decimal DiasPagados,
    decimal? Sbc              // para P: snapshot; para C/V: null
);
