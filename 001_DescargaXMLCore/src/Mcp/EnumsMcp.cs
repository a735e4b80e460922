namespace DescargaXML.Core.Mcp;

/// <summary>Qué plataforma está pidiendo acceso</summary>
public enum Plataforma
{
    Claude = 0,
    ChatGPT = 1,
    Gemini = 2,

    /// <summary>Un agente local</summary>
    Local = 3
}

/// <summary>Plataformas a las que se les permite conectarse</summary>
[Flags]
public enum PlataformasMcpPermitidas
{
    /// <summary>
    /// Flags, one bit per platform; Plataforma is 0 to 3 instead, so a Plataforma p maps to bit 1
    /// &lt;&lt; (int)p, e.g. Gemini 2 gives 4.
    /// </summary>
    Ninguna = 0,
    Claude = 1,
    ChatGPT = 2,
    Gemini = 4,
    Local = 8
}

/// <summary>Qué renglones de la determinación se entregan</summary>
public enum RenglonesDeterminacionMcp
{
    Todos = 0,
    Excluidos = 1,
    Incluidos = 2
}

/// <summary>En qué quedó la petición al portal</summary>
public enum ResultadoPeticionPortalMcp
{
    EmpresaNoExiste = 0,
    DocumentoDelMes = 1,
    LimiteClaude = 2,
    SinEfirma = 3,
    Rechazada = 4,
    Encolada = 5
}

/// <summary>Sección del cruce que se entrega</summary>
public enum SeccionCruceMcp
{
    Resumen = 0,
    Auxiliar = 1,
    Cfdi = 2,
    MovimientosSinUuid = 3,
    UuidDesconocidos = 4
}
