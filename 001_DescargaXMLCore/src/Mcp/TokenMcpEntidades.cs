namespace DescargaXML.Core.Mcp;

/// <summary>Documento del portal que se puede pedir</summary>
public enum DocumentoPortalMcp
{
    /// <summary>
    /// Zero-based here; TipoDocumentoCargado numbers Constancia 1, OpinionSat 2, OpinionImss 3.
    /// </summary>
    Constancia = 0,
    OpinionSat = 1,
    OpinionImss = 2
}

/// <summary>Estado de un token personal</summary>
public enum EstadoTokenPersonal
{
    Vigente = 0,
    Vencido = 1,
    Revocado = 2
}
