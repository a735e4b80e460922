namespace DescargaXML.Core.BuzonTributario;

/// <summary>Las secciones del menú del buzón</summary>
public enum PasoBuzon
{
    /// <summary>
    /// Starts at 1, so default(PasoBuzon) is 0 and names no section.
    /// </summary>
    Entrada = 1,

    Notificaciones = 2,

    Comunicados = 3
}

/// <summary>Qué documentos ligados del buzón se bajan con cada comunicado</summary>
[Flags]
public enum DocumentosBuzon
{
    Ninguno = 0,

    /// <summary>El PDF del aviso</summary>
    Aviso = 1,

    /// <summary>El PDF del acto</summary>
    Acto = 2,

    /// <summary>El acuse</summary>
    Acuse = 4,

    Todos = Aviso | Acto | Acuse
}
