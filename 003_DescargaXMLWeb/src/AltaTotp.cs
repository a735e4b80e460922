/*
 * Builds what a user sees while enrolling in TOTP and carries the not-yet-confirmed secret between
 * requests inside a data-protected token, so nothing is stored server-side. Preparar bundles that
 * token with the QR data URI, the Base32 text and the account name. Proteger packs "id|base64
 * secret|expiry" and protects it. Leer reverses this and returns the secret only for the same
 * user, before expiry, and when it is 20 bytes.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.AspNetCore.DataProtection;

namespace DescargaXML.Web;

public sealed record SegundoFactorAltaVista(string Token, string QrDataUri, string Base32, string Cuenta);

public sealed class AltaTotp
{
    /// <summary>
    /// Tokens are protected under this purpose, so changing it makes every outstanding token
    /// unreadable.
    /// </summary>
    public const string Proposito = "ControlAgent.AltaTotp";
    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(15);
    private readonly IDataProtector _protector;
    private TimeProvider _reloj;

    public AltaTotp(IDataProtectionProvider proveedor, TimeProvider reloj)
    {
        _reloj = reloj;
        _protector = proveedor.CreateProtector(Proposito);
    }

    public SegundoFactorAltaVista Preparar(Usuario usuario, byte[] secreto)
        => new(Proteger(usuario.Id, secreto), Totp.QrDataUri(Totp.UriAprovisionamiento(usuario.NombreUsuario, secreto)),
            Totp.Base32(secreto), usuario.NombreUsuario);

    /// <summary>
    /// Example: user 7 at Unix time 1000 gives "7|&lt;base64&gt;|1900", since 15 minutes is 900
    /// seconds.
    /// </summary>
    public string Proteger(int usuarioId, byte[] secreto)
        => _protector.Protect($"{usuarioId}|{Convert.ToBase64String(secreto)}|{(_reloj.GetUtcNow() + Vigencia).ToUnixTimeSeconds()}");

    public byte[]? Leer(string? token, int usuarioId)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            var partes = _protector.Unprotect(token).Split('|');
            // Neither digits nor Base64 contain '|', so a well-formed payload always splits into
            // exactly three parts.
            if (partes.Length != 3 || !int.TryParse(partes[0], out var id) || id != usuarioId) return null;
            // The comparison is >=, so a token is already rejected in its expiry second.
            if (!long.TryParse(partes[2], out var caduca) || _reloj.GetUtcNow().ToUnixTimeSeconds() >= caduca) return null;
            var secreto = Convert.FromBase64String(partes[1]);
            return secreto.Length == 20 ? secreto : null;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Tampered or foreign tokens and bad Base64 end here as null; any other exception
            // still propagates.
            return null;
        }
    }
}
