namespace DescargaXML.Core.Mcp;

/// <summary>
/// Total de un lado e (en la antigüedad) un bucket, en una moneda.
/// </summary>
/// <param name="Moneda">Código mostrado tal cual quedó guardado (<c>MXN</c>, <c>USD</c>…).</param>
/// <param name="Facturas">Facturas distintas que integran el total. Se cuenta aparte porque un
/// documento puede salir en varias filas del listado (aplicaciones en varios días).</param>
/// <param name="Total">Suma del importe de esas aplicaciones.</param>
/// <param name="Pagado">Pagos + abonos.</param>
/// <param name="Notas">Notas de crédito aplicadas.</param>
/// <param name="Saldo">Importe − pagos − abonos − notas; lo que sigue pendiente.</param>
/// <param name="De0a30">Saldo pendiente con 0 a 30 días vencido.</param>
/// <param name="De31a60">Saldo pendiente con 31 a 60 días vencido.</param>
/// <param name="De61a90">Saldo pendiente con 61 a 90 días vencido.</param>
/// <param name="Mas90">Saldo pendiente con más de 90 días vencido.</param>
public sealed record TotalAntiguedadMcp(
    string Moneda,
    int Facturas,
    decimal Total,
    decimal Pagado,
    decimal Notas,
    decimal Saldo,
    decimal De0a30,
    decimal De31a60,
    decimal De61a90,
    decimal Mas90);
