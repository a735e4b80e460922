namespace DescargaXML.Core.Reportes;

public sealed record IngresoEgresoPorMes(
    int EmpresaId,
    string EmpresaRfc,
    int Anio,
    int Mes,
    string TipoComprobante,
    decimal TotalIngresos,
    decimal TotalEgresos,
    // Nómina (solo CFDIs de nómina emitidos — tipo N). Va como campo aparte,
    // no se suma al total I.
    decimal NominaPercepciones = 0m,
    decimal NominaDeducciones = 0m,
    decimal NominaNeto = 0m,
    // Pagos (complementos P): lo que realmente entró/salió.
    decimal PagosRecibidos = 0m,
    decimal PagosRealizados = 0m,
    // Comprobantes sin conversión MXN → no entran en ningún importe.
    int SinTipoCambio = 0,
    // Notas de crédito (tipo E): se restan en los netos, no suman.
    decimal NotasCreditoEmitidas = 0m,
    decimal NotasCreditoRecibidas = 0m)
{
    /// <summary>
    /// Credit notes lower the net instead of adding to it, e.g. 1,000 invoiced less 200 in issued
    /// notes gives 800. EgresosNetos follows the same rule.
    /// </summary>
    public decimal IngresosNetos => TotalIngresos - NotasCreditoEmitidas;
    public decimal EgresosNetos => TotalEgresos - NotasCreditoRecibidas;
}
