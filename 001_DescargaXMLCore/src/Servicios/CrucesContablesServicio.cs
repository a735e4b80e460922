namespace DescargaXML.Core.Servicios;

/// <summary>
/// Un ejercicio contable de una base: su Id y su año.
/// </summary>
public sealed record EjercicioContable(string Base, int Id, int Anio);

/// <summary>Una cuenta afectable del Catálogo para el cruce (LR o saldo).</summary>
public sealed record CuentaCruceContable(
    string Base, int IdCuenta, string Codigo, string Nombre, string Tipo, bool EsBaja,
    bool CtaEfectivo, int? IdMoneda, string? CodigoAgrupador);

/// <summary>
/// Catálogo de cruces de una empresa: sus ejercicios y sus cuentas afectables.
/// </summary>
public sealed record CatalogoCruceContable(
    string Base, string Mascarilla, string EstructCta,
    IReadOnlyList<EjercicioContable> Ejercicios, IReadOnlyList<CuentaCruceContable> Cuentas,
    int AfectablesSinAgrupador);

/// <summary>Saldo inicial y movimientos mensuales de una cuenta en un ejercicio.</summary>
public sealed record SaldoCuentaContable(
    string Base, int IdCuenta, int IdEjercicio, int Tipo, decimal SaldoIni, IReadOnlyList<decimal> Importes);
