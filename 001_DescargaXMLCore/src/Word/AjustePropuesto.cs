namespace DescargaXML.Core.Word;

/// <summary>Ajuste validado: sus líneas y cuánto movería la utilidad y el capital si se registrara.</summary>
public sealed record AjustePropuesto(
    string Motivo, IReadOnlyList<LineaAjuste> Lineas, decimal EfectoUtilidad, decimal EfectoCapital);
