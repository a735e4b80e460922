/*
 * Configures the OpenIddict server from the current public address and the RSA keys held by
 * ProveedorLlavesOAuthMcp. Without an address, the issuer falls back to EmisorSinDireccion and no
 * resource is registered. With one, the issuer is that address's Emisor and the MCP URL becomes an
 * accepted resource. Encryption uses RSA-OAEP with A256CBC-HS512 and signing uses RS256, each key
 * under a fixed key id.
 */
using DescargaXML.Core.Mcp;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Server;

namespace DescargaXML.Web.Mcp;
public sealed class ConfigurarServidorOAuthMcp(EstadoDireccionMcp estado, ProveedorLlavesOAuthMcp llaves) : IConfigureOptions<OpenIddictServerOptions>
{
    private readonly EstadoDireccionMcp _estado = estado;

    private readonly ProveedorLlavesOAuthMcp _llaves = llaves;

    public static readonly Uri EmisorSinDireccion = new("https://sin-direccion-publica.invalid/");
    public void Configure(OpenIddictServerOptions opciones)
    {
        DireccionMcp direccion = _estado.Actual;
        opciones.Issuer = direccion.TieneDireccion ? direccion.Emisor : EmisorSinDireccion;
        if (direccion.TieneDireccion)
            opciones.Resources.Add(new Uri(direccion.UrlMcp));
        LlavesOAuth llavesOAuth = _llaves.Obtener();
        opciones.EncryptionCredentials.Add(new EncryptingCredentials(new RsaSecurityKey(llavesOAuth.Cifrado)
        {
            KeyId = "mcp-cifrado"
        }, "RSA-OAEP", "A256CBC-HS512"));
        opciones.SigningCredentials.Add(new SigningCredentials(new RsaSecurityKey(llavesOAuth.Firma)
        {
            KeyId = "mcp-firma"
        }, "RS256"));
    }
}
