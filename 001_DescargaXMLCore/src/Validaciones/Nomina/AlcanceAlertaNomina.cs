namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>Sobre qué se cuenta una alerta de nómina: cada recibo, o el empleado en el mes o en el año.</summary>
public enum AlcanceAlertaNomina
{
    Recibo,
    EmpleadoMes,
    EmpleadoAnio
}
