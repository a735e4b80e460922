namespace DescargaXML.Core.Contabilizacion;

/// <summary>Cuenta bancaria con su relación a la cuenta de cheques.</summary>
public sealed record BancoEmpresa(
    string Codigo,
    string Nombre,
    string CodigoAgrupador,
    bool Ligada,
    string? Banco,
    string? ClaveCuentaCheques,
    string? Moneda,
    int? IdCuentaCheques);

/// <summary>Resultado del listado de cuentas bancarias de una base.</summary>
public sealed record ResultadoBancos(
    string Base,
    string? MotivoRechazo,
    IReadOnlyList<BancoEmpresa> Cuentas);
