namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>Totales de anticipos por moneda.</summary>
public sealed record TotalAnticipos(
    string? Moneda,
    int Anticipos,
    decimal Total,
    decimal Egresos,
    decimal Saldo);
