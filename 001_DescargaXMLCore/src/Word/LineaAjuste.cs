namespace DescargaXML.Core.Word;

/// <summary>Línea de un ajuste validado, con el código formateado y el nombre de la cuenta.</summary>
public sealed record LineaAjuste(string CuentaCodigo, string CuentaNombre, decimal Cargo, decimal Abono);
