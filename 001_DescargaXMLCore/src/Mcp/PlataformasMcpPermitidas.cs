namespace DescargaXML.Core.Mcp;

/// <summary>Conversión y permisos de <see cref="PlataformasMcpPermitidas"/> a partir de la enum <see cref="Plataforma"/>.</summary>
public static class PlataformasMcpPermitidasExtensiones
{
    /// <summary>Bandera correspondiente a la plataforma, para comparar con una máscara persistida.</summary>
    public static PlataformasMcpPermitidas Bandera(this Plataforma plataforma) => plataforma switch
    {
        Plataforma.Claude => PlataformasMcpPermitidas.Claude,
        Plataforma.ChatGPT => PlataformasMcpPermitidas.ChatGPT,
        Plataforma.Gemini => PlataformasMcpPermitidas.Gemini,
        Plataforma.Local => PlataformasMcpPermitidas.Local,
        _ => throw new ArgumentOutOfRangeException(nameof(plataforma), plataforma, "Plataforma desconocida.")
    };

    /// <summary>Si la máscara incluye la bandera de esta plataforma.</summary>
    public static bool Permite(this PlataformasMcpPermitidas permitidas, Plataforma plataforma)
        => (permitidas & plataforma.Bandera()) != 0;
}

/// <summary>Textos para mensajes de rechazo/aviso del endpoint MCP, parametrizados por plataforma.</summary>
public static class TextosPlataforma
{
    /// <summary>
    /// Display name for rejection and notice texts. Local yields a plural phrase rather than a
    /// product name, so messages must read naturally with it. Any value outside the four known
    /// platforms throws ArgumentOutOfRangeException, as in Proveedor and Bandera, so a new platform
    /// needs all three switches extended.
    /// </summary>
    public static string Nombre(Plataforma plataforma) => plataforma switch
    {
        Plataforma.Claude => "Claude",
        Plataforma.ChatGPT => "ChatGPT",
        Plataforma.Gemini => "Gemini",
        Plataforma.Local => "clientes locales",
        _ => throw new ArgumentOutOfRangeException(nameof(plataforma), plataforma, "Plataforma desconocida.")
    };

    /// <summary>Proveedor de la IA de esa plataforma.</summary>
    public static string Proveedor(Plataforma plataforma) => plataforma switch
    {
        Plataforma.Claude => "Anthropic",
        Plataforma.ChatGPT => "OpenAI",
        Plataforma.Gemini => "Google",
        Plataforma.Local => "el proveedor de la IA que uses en tu equipo",
        _ => throw new ArgumentOutOfRangeException(nameof(plataforma), plataforma, "Plataforma desconocida.")
    };
}
