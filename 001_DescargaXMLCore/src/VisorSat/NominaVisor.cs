namespace DescargaXML.Core.VisorSat;

/// <summary>El detalle de nómina de un mes.</summary>
public sealed record MesNominaLeido(
    int Mes,
    int Comprobantes,
    decimal PagosSalarios,
    decimal PagosAsimilados,
    decimal Subsidio,
    decimal IsrRetenido,
    decimal IsrEnteradoSalarios,
    decimal IsrEnteradoAsimilados);

/// <summary>
/// El acumulado de nómina leído del visor.
/// </summary>
public sealed record AcumuladoNominaLeido(
    decimal TotalSalarios,
    decimal TotalAsimilados,
    decimal TotalExento,
    decimal SubsidioCausado,
    decimal SubsidioEntregado,
    int TrabajadoresSalarios,
    int TrabajadoresAsimilados,
    decimal IsrRetenido,
    decimal IsrEnterado,
    int? MesInicial,
    int? MesFinal,
    DateOnly? ActualizadoSat);
