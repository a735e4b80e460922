namespace DescargaXML.Core.Security;

/// <summary>
/// Compara una llave maestra pegada por el operador contra lo guardado en la base, para saber si
/// los cifrados de la base salen con ella.
/// </summary>
public static class VerificadorLlave
{
    /// <summary>
    /// True cuando la cadena corresponde realmente a una llave maestra: 32 bytes decodificados de
    /// base64, el tamaño que acepta <see cref="AesGcmSecretProtector"/>.
    /// </summary>
    public static bool EsLlaveValida(string llave)
    {
        if (string.IsNullOrWhiteSpace(llave)) return false;
        try
        {
            // Any input that is not valid base64 throws FormatException and counts as invalid.
            // Only exactly 32 decoded bytes pass, which is 44 base64 characters with padding.
            return Convert.FromBase64String(llave).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// True si la llave abre el valor; false si no lo abre o si la llave no es válida.
    /// </summary>
    public static bool Abre(string llave, string valor)
    {
        if (!EsLlaveValida(llave)) return false;
        try
        {
            // The decrypted result is discarded. Any failure counts as "does not open", whatever
            // its cause.
            new AesGcmSecretProtector(llave).Unprotect(valor);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Parte los secretos ya leídos de la base entre los que abre la llave y los que no. El abrir
    /// es asunto del llamador: este paquete no conoce la base ni la consulta.
    /// </summary>
    public static ClasificacionLlave Clasificar(IEnumerable<SecretoBase> secretos, string llave)
    {
        ArgumentNullException.ThrowIfNull(secretos);
        // The key is checked once up front. An invalid key throws here instead of putting every
        // secret in the "does not open" list.
        if (!EsLlaveValida(llave))
            throw new ArgumentException("La llave maestra debe ser base64 de 32 bytes.", nameof(llave));

        int abren = 0;
        var noAbren = new List<SecretoBase>();
        // The secrets are enumerated only once. A new protector is built for each secret.
        foreach (var s in secretos)
            if (Abre(llave, s.Valor)) abren++; else noAbren.Add(s);

        return new ClasificacionLlave(abren, noAbren);
    }

    /// <summary>
    /// Las columnas cifradas con la llave maestra, con su tabla y una descripción para mostrar.
    /// </summary>
    public static IReadOnlyList<ColumnaCifrada> Columnas { get; } =
    [
        new("Empresas", "PasswordLlaveCifrada", "e.firmas"),
        new("LicenciaInstalacion", "CredencialCifrada", "licencia"),
        new("ConfiguracionesJob", "CorreoPasswordCifrado", "correo"),
        new("Usuarios", "SecretoTotp", "segundo factor"),
        new("ConfiguracionHttps", "ContrasenaTsPlusCifrada", "contraseña de TS Plus"),
        new("SolicitudesCertificado", "PayloadCifrado", "certificado HTTPS manual"),
        new("ConfiguracionMcp", "LlavesOAuthCifradas", "llaves del servidor MCP"),
    ];
}
