namespace DescargaXML.Core.Servicios;

/// <summary>Resultado de leer el GUID del ADD guardado en una base contable.</summary>
public enum EstadoGuidContable
{
    Ok,
    SinGuid,
    SinPermiso,
    NoExiste
}
