/*
 * Inputs for an account statement report: companies, side, cutoff date, counterparties and flags.
 */
namespace DescargaXML.Core.Reportes.EstadoCuenta;

public sealed record ParametrosEstadoCuenta(
    IReadOnlyList<int> EmpresaIds,
    LadoEstadoCuenta Lado,
    DateTime FechaCorte,
    SeleccionLista Contrapartes,
    bool SoloConSaldo,
    bool ConsiderarNotas);
