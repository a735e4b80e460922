namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un token personal de un usuario para los clientes donde no cabe OAuth.
/// </summary>
public class TokenPersonalMcp
{
    public int Id { get; set; }

    public int UsuarioId { get; set; }
    public Usuario Usuario { get; set; } = null!;

    /// <summary>Cómo se distingue en la lista.</summary>
    public string Nombre { get; set; } = "";

    /// <summary>Los tokens no se guardan: en la base queda su huella.</summary>
    public string HuellaSha256 { get; set; } = "";

    public DateTime CreadoUtc { get; set; }

    /// <summary>
    /// Every token has an expiry. Revocation is a separate, optional stamp in RevocadoUtc.
    /// </summary>
    public DateTime VenceUtc { get; set; }

    /// <summary>
    /// Null until the token is first used.
    /// </summary>
    public DateTime? UltimoUsoUtc { get; set; }

    /// <summary>Nulo si no se ha revocado.</summary>
    public DateTime? RevocadoUtc { get; set; }
}
