namespace DescargaXML.Core.Mcp;

/// <summary>El saldo de una cuenta al corte, para MCP.</summary>
public sealed record CuentaSaldoMcp(
    string Codigo,
    string Nombre,
    string Tipo,
    bool Deudora,
    string Agrupador,
    bool EsMayor,
    decimal SaldoInicialAnio,
    decimal SaldoAlCorte,
    bool Arrastrado,
    int AnioOrigen);
