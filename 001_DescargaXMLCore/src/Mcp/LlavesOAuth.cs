using System.Security.Cryptography;

namespace DescargaXML.Core.Mcp;

/// <summary>Las dos llaves RSA del servidor OAuth: la de firma y la de cifrado.</summary>
public sealed class LlavesOAuth(RSA firma, RSA cifrado)
{
    /// <summary>La llave de firma.</summary>
    public RSA Firma { get; } = firma;

    /// <summary>La llave de cifrado.</summary>
    public RSA Cifrado { get; } = cifrado;
}
