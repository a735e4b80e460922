namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>Estado de cuenta de un anticipo.</summary>
public enum EstadoAnticipo
{
    SinAplicar,
    FaltaEgreso,
    AplicadoParcialmente,
    ImportesNoCuadran,
    Cerrado
}
