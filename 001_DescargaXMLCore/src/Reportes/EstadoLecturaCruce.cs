namespace DescargaXML.Core.Reportes;

/// <summary>Cómo terminó la lectura del cruce contable.</summary>
public enum EstadoLecturaCruce
{
    Ok,
    RangoInvalido,
    SinAdd,
    SinBasesVigentes,
    ErrorLectura
}
