namespace DescargaXML.Core.Reportes.Ieps;

/// <summary>Resultado de revisar el IEPS y el IVA de un CFDI.</summary>
public enum EstadoRevisionIeps
{
    Correcto,
    SinDetalle,
    IvaNoCuadra,
    IepsNoCuadra,
    IvaSinIeps,
    IepsSobreIva,
    FaltaEnListado,
    TasaIncompatibleListado
}
