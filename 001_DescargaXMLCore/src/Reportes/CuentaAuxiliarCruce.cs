namespace DescargaXML.Core.Reportes;

/// <summary>
/// Una cuenta del catálogo con sus saldos y, debajo, los asientos que
/// explican los números.
/// </summary>
/// <param name="Base">Base que guardó el saldo.</param>
/// <param name="IdCuenta">Id interno de la cuenta.</param>
/// <param name="CodigoCrudo">Código que escribió la póliza.</param>
/// <param name="Codigo">Código normalizado del catálogo.</param>
/// <param name="Nombre">Nombre de la cuenta.</param>
/// <param name="CodigoAgrupador">Código agrupador SAT.</param>
/// <param name="Grupo">Grupo agrupador del SAT.</param>
/// <param name="Lado">Deudor o acreedor, según la naturaleza declarada.</param>
/// <param name="EsMonedaExtranjera">Cuenta en moneda extranjera.</param>
/// <param name="EsBaja">Cuenta dada de baja del catálogo.</param>
/// <param name="SaldoInicial">Saldo inicial, en moneda nacional.</param>
/// <param name="Cargos">Cargos, en moneda nacional.</param>
/// <param name="Abonos">Abonos, en moneda nacional.</param>
/// <param name="SaldoFinal">Saldo final, en moneda nacional.</param>
/// <param name="SaldoInicialMe">Inicial en moneda extranjera, o <c>null</c>.</param>
/// <param name="CargosMe">Cargos en moneda extranjera, o <c>null</c>.</param>
/// <param name="AbonosMe">Abonos en moneda extranjera, o <c>null</c>.</param>
/// <param name="SaldoFinalMe">Final en moneda extranjera, o <c>null</c>.</param>
/// <param name="SaldosSinCuadrar">Los saldos de la cuenta no cuadran.</param>
/// <param name="SaldosCalculados">El saldo se calculó en vez de leerse.</param>
/// <param name="Movimientos">Los asientos de la cuenta.</param>
public sealed record CuentaAuxiliarCruce(
    string Base,
    int IdCuenta,
    string CodigoCrudo,
    string Codigo,
    string Nombre,
    string CodigoAgrupador,
    string Grupo,
    LadoCruce Lado,
    bool EsMonedaExtranjera,
    bool EsBaja,
    decimal SaldoInicial,
    decimal Cargos,
    decimal Abonos,
    decimal SaldoFinal,
    decimal? SaldoInicialMe,
    decimal? CargosMe,
    decimal? AbonosMe,
    decimal? SaldoFinalMe,
    bool SaldosSinCuadrar,
    bool SaldosCalculados,
    IReadOnlyList<MovimientoCruce> Movimientos);
