namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// El panel de nómina de un mes: cuántos recibos se pagaron en el mes, cuántos CFDI del mes no se
/// pudieron leer y cada alerta encendida con sus hallazgos.
/// </summary>
public sealed record ResultadoValidacionesNomina(
    int EmpresaId,
    int Anio,
    int Mes,
    int TotalRecibos,
    int RecibosNoLeidos,
    IReadOnlyList<ResultadoAlertaNominaVista> Alertas);
