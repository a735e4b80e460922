namespace DescargaXML.Core.Reportes;

/// <summary>Por qué un UUID de una póliza no tiene CFDI vigente con XML en la empresa.</summary>
public enum EstadoUuidDesconocido
{
    Cancelado,
    SinXml,
    SoloEnAdd
}
