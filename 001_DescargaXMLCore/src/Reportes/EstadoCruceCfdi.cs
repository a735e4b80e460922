namespace DescargaXML.Core.Reportes;

/// <summary>Cómo quedó un CFDI contra las pólizas contables.</summary>
public enum EstadoCruceCfdi
{
    Liquidado,
    LiquidadoParcial,
    SoloProvisionado,
    SinPoliza
}
