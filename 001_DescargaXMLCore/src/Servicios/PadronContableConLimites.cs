namespace DescargaXML.Core.Servicios;

/// <summary>
/// Cliente del padron contable de una base: codigo de persona, RFC y cuenta contable asociada.
/// </summary>
public sealed record ClientePadron(string Base, string CodigoPersona, string Rfc, string CodigoCuenta);

/// <summary>
/// Proveedor del padron contable de una base: codigo de persona, RFC, cuenta contable asociada y, si los tiene,
/// tipo de operacion y tipo de tercero.
/// </summary>
public sealed record ProveedorPadron(string Base, string CodigoPersona, string Rfc, string CodigoCuenta,
    int? TipoOperacion, int? TipoTercero);

/// <summary>
/// Padron contable de una base: personas, clientes y proveedores.
/// </summary>
public sealed record PadronContable(string Base,
    IReadOnlyList<PersonaPadron> Personas,
    IReadOnlyList<ClientePadron> Clientes,
    IReadOnlyList<ProveedorPadron> Proveedores);

/// <summary>
/// Catalogo contable de una base: mascarilla y estructura de cuenta, ejercicios y cuentas del catalogo.
/// </summary>
public sealed record CatalogoContableCompleto(string Base, string Mascarilla, string EstructCta,
    IReadOnlyList<EjercicioContable> Ejercicios, IReadOnlyList<CuentaCatalogoContable> Cuentas);

/// <summary>
/// Saldo acumulado al corte de una cuenta contable en un ejercicio.
/// </summary>
/// <param name="Importes">Indexada por Periodo-1; la posicion 13 es la acumulada del ejercicio.</param>
/// <param name="SaldoIni">Saldo inicial del ejercicio cuando el registro no fue arrastrado.</param>
/// <param name="Arrastrado">True si el saldo se arrastra de otro ejercicio; entonces se usa la acumulada
/// (Importes[13]).</param>
public sealed record SaldoAlCorteContable(string Base, int IdCuenta, int IdEjercicio, int AnioOrigen,
    bool Arrastrado, decimal SaldoIni, IReadOnlyList<decimal> Importes)
{
    /// <summary>
    /// Saldo de apertura del ejercicio de esta fila: SaldoIni si no fue arrastrado, la acumulada (Importes[13])
    /// si fue arrastrado.
    /// </summary>
    public decimal SaldoInicialDelAnio => Arrastrado ? Importes[13] : SaldoIni;

    /// <summary>
    /// Saldo al corte de un periodo del ejercicio; si fue arrastrado, la acumulada (Importes[13]).
    /// </summary>
    public decimal SaldoAlPeriodo(int periodo) => Arrastrado ? Importes[13] : Importes[periodo - 1];
}
