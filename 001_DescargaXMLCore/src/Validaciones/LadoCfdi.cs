namespace DescargaXML.Core.Validaciones;

/// <summary>De qué lado está la empresa en el CFDI: lo emitió o lo recibió.</summary>
public enum LadoCfdi
{
    Emitida,
    Recibida
}
