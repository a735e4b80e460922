using Pelterio.Licencias.Cliente.Contrato;

namespace Pelterio.Licencias.Cliente.Firma;

/// <summary>
/// Resultado de validar un <see cref="SobreLicencia"/>. Si la firma o el kid
/// fallan, <see cref="Datos"/> es null y <see cref="Error"/> describe el
/// motivo sin filtrar datos sensibles.
/// </summary>
public sealed record ResultadoVerificacion(DatosLicencia? Datos, string? Error)
{
    /// <summary>True cuando los datos vienen firmados con la llave que el kid declara.</summary>
    public bool EsValida => Datos != null;
}

/// <summary>
/// Resultado de validar un <see cref="SobreRegistro"/> — el comprobante que el
/// servidor firma y entrega en la activación para la auditoría local.
/// </summary>
public sealed record ResultadoVerificacionRegistro(DatosRegistro? Datos, string? Error)
{
    /// <summary>True cuando los datos vienen firmados con la llave que el kid declara.</summary>
    public bool EsValida => Datos != null;
}

/// <summary>Verificador del sobre firmado por el servidor en <c>/v1/activar</c>.</summary>
public sealed class VerificadorLicencias
{
    private readonly IReadOnlyDictionary<string, string> _llavesPublicasPem;

    /// <param name="llavesPublicasPem">Diccionario kid → PEM (SPKI). Todas las
    /// llaves que el cliente reconoce para verificar.</param>
    public VerificadorLicencias(IReadOnlyDictionary<string, string> llavesPublicasPem)
    {
        _llavesPublicasPem = llavesPublicasPem;
    }

    /// <summary>Atajo que carga el set de llaves de producción embebido.</summary>
    public static VerificadorLicencias Produccion() => new(LlavesPublicas.Produccion);

    /// <summary>
    /// Verifica un sobre y devuelve los datos decodificados si la firma es
    /// coherente con la llave pública asociada al kid. Devuelve error en lugar
    /// de excepción cuando el resultado forma parte de flujo esperado.
    /// </summary>
    public ResultadoVerificacion Verificar(SobreLicencia? sobre)
    {
        if (sobre is null)
        {
            return new ResultadoVerificacion(null, "Licencia ilegible.");
        }

        // Licenses are signed over the bare JSON, so the bytes pass through unchanged. A
        // registration receipt fails here because its signature covers the prefix.
        var (bytes, error) = VerificarFirma(sobre.Kid, sobre.Datos, sobre.Firma, b => b);

        if (error is not null)
        {
            return new ResultadoVerificacion(null, error);
        }

        try
        {
            // Reached only after the signature matched, so unsigned content is never parsed. A
            // JSON null literal yields null and is reported as empty.
            var datos = System.Text.Json.JsonSerializer.Deserialize<DatosLicencia>(bytes!, SerializacionLicencias.Opciones);
            return datos is null ? new ResultadoVerificacion(null, "Licencia vacía.") : new ResultadoVerificacion(datos, null);
        }
        catch (System.Text.Json.JsonException)
        {
            return new ResultadoVerificacion(null, "Licencia con contenido inválido.");
        }
    }

    /// <summary>
    /// Verifica el comprobante de registro entregado en la activación. La firma
    /// se comprueba sobre los bytes del registro precedidos por el prefijo de
    /// separación de dominio — sin ese prefijo, no se acepta.
    /// </summary>
    public ResultadoVerificacionRegistro VerificarRegistro(SobreRegistro? registro)
    {
        if (registro is null)
        {
            return new ResultadoVerificacionRegistro(null, "Comprobante ilegible.");
        }

        // Unlike licenses, the prefix is added before verifying, so a license signature cannot
        // pass as a receipt.
        var (bytes, error) = VerificarFirma(registro.Kid, registro.Datos, registro.Firma, AlgoritmoFirma.BytesRegistro);

        if (error is not null)
        {
            return new ResultadoVerificacionRegistro(null, error);
        }

        try
        {
            var datos = System.Text.Json.JsonSerializer.Deserialize<DatosRegistro>(bytes!, SerializacionLicencias.Opciones);
            return datos is null ? new ResultadoVerificacionRegistro(null, "Comprobante vacío.") : new ResultadoVerificacionRegistro(datos, null);
        }
        catch (System.Text.Json.JsonException)
        {
            return new ResultadoVerificacionRegistro(null, "Comprobante con contenido inválido.");
        }
    }

    /// <summary>Localiza la llave por kid, decodifica datos y firma y los coteja con ECDSA P1363. Devuelve los bytes de datos y un mensaje si no cuadra — la capa superior decide cómo modelarlo (con prefijo o sin él).</summary>
    private (byte[]? Datos, string? Error) VerificarFirma(string? kid, string? datosB64, string? firmaB64, Func<byte[], byte[]> preparar)
    {
        // The kid is looked up before anything is decoded, so an empty or unknown kid fails
        // without touching the payload.
        if (string.IsNullOrEmpty(kid) || !_llavesPublicasPem.TryGetValue(kid, out var pem))
        {
            return (null, $"Llave de firma desconocida ({kid}).");
        }

        byte[] bytes;
        byte[] firma;

        try
        {
            // A null field is decoded as empty input instead of throwing. Bad Base64 in either
            // field gives the same message.
            bytes = Convert.FromBase64String(datosB64 ?? "");
            firma = Convert.FromBase64String(firmaB64 ?? "");
        }
        catch (FormatException)
        {
            return (null, "Formato inválido.");
        }

        // A fresh key is imported from PEM on each call and disposed on return.
        using var llave = System.Security.Cryptography.ECDsa.Create();
        llave.ImportFromPem(pem);

        // Only the signed input is prepared. The returned bytes stay unprefixed, ready to
        // deserialize.
        var protegidos = preparar(bytes);

        // This must use the signer's format and hash, since a mismatch makes every signature fail.
        return llave.VerifyData(
            protegidos,
            firma,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? (bytes, null)
            : (null, "La firma no es válida.");
    }
}
