namespace DescargaXML.Core.Reportes;

/// <summary>Cómo terminó el cálculo de los estados financieros.</summary>
public enum EstadoEstadosFinancieros
{
    Ok,
    RangoInvalido,
    SinAdd,
    SinBasesVigentes,
    ElegirBase,
    BaseInvalida,
    ErrorLectura
}
