/*
 * Fills the MCP authentication options named McpAuth from the public address currently held in
 * EstadoDireccionMcp. With an address, it sets the metadata URI and advertises the MCP URL, the
 * issuer as authorization server and the mcp scope. Without one, it only sets a placeholder
 * resource on a reserved .invalid host.
 */
using Microsoft.Extensions.Options;
using ModelContextProtocol.AspNetCore.Authentication;
using ModelContextProtocol.Authentication;

namespace DescargaXML.Web.Mcp;

public sealed class ConfigurarRecursoMcp(EstadoDireccionMcp estado) : IConfigureNamedOptions<McpAuthenticationOptions>
{
    private readonly EstadoDireccionMcp _estado = estado;

    public void Configure(McpAuthenticationOptions opciones)
    {
        Configure("McpAuth", opciones);

    }
    public void Configure(string? nombre, McpAuthenticationOptions opciones)
    {
        // Options with any other name are left as they were configured.
        if (nombre != "McpAuth")
            return;
        DireccionMcp direccion = _estado.Actual;
        if (!direccion.TieneDireccion)
        {
            opciones.ResourceMetadata = new ProtectedResourceMetadata
            {
                Resource = "https://sin-direccion-publica.invalid/mcp"
            };
            return;
        }
        opciones.ResourceMetadataUri = new Uri(direccion.UrlMetadatosRecurso);
        opciones.ResourceMetadata = new ProtectedResourceMetadata
        {
            Resource = direccion.UrlMcp,
            AuthorizationServers = { direccion.Emisor.AbsoluteUri },
            ScopesSupported = { "mcp" },
            ResourceName = "Control Agent"
        };
    }
}
