namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>Una alerta del catálogo con lo que encontró en el mes.</summary>
public sealed record ResultadoAlertaNominaVista(
    IAlertaNomina Alerta,
    IReadOnlyList<HallazgoNomina> Hallazgos,
    bool SinValores);
