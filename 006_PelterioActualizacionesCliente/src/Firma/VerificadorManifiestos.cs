/*
 * Checks a signed envelope in a fixed order: envelope present, kid known, fields present, base64
 * decodable, signature valid, JSON readable, then ValidadorManifiesto rules. Any failure returns a
 * null manifest with a message, so EsValido is false. The signature is checked before
 * deserializing, so unsigned content is never parsed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Firma;

/// <summary>Resultado de verificar el sobre del manifiesto.</summary>
public sealed record ResultadoVerificacionManifiesto(ManifiestoVersion? Manifiesto, string? Error)
{
    /// <summary>
    /// Validity is derived from the manifest. Error is null exactly when a manifest is returned.
    /// </summary>
    public bool EsValido => Manifiesto is not null;
}

/// <summary>
/// Verificador requerido del manifiesto: sobre firmado con ECDSA P-256 y SHA-256,
/// llave publica por kid. Versiones no firmadas no se instalan.
/// </summary>
public sealed class VerificadorManifiestos
{
    private readonly IReadOnlyDictionary<string, string> _llavesPublicasPem;

    public VerificadorManifiestos(IReadOnlyDictionary<string, string> llavesPublicasPem)
    {
        _llavesPublicasPem = llavesPublicasPem;
    }

    /// <summary>Verificador con las llaves de producción.</summary>
    public static VerificadorManifiestos Produccion() => new(LlavesVersiones.Produccion);

    public ResultadoVerificacionManifiesto Verificar(SobreManifiesto? sobre)
    {
        if (sobre is null) return new(null, "Manifiesto ilegible.");
        // A null kid takes this path too, and the message then shows empty parentheses.
        if (sobre.Kid is null || !_llavesPublicasPem.TryGetValue(sobre.Kid, out var pem))
            return new(null, $"Llave de firma desconocida ({sobre.Kid}).");
        if (sobre.Datos is null || sobre.Firma is null) return new(null, "Manifiesto con formato inválido.");

        byte[] datos, firma;
        try
        {
            datos = Convert.FromBase64String(sobre.Datos);
            firma = Convert.FromBase64String(sobre.Firma);
        }
        catch (FormatException) { return new(null, "Manifiesto con formato inválido."); }

        // A fresh key object is created and imported on each call, then disposed when the method
        // returns.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        // The signature format must match the one FirmadorManifiestos uses.
        var integra = ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (!integra) return new(null, "La firma del manifiesto no es válida.");

        ManifiestoVersion? manifiesto;
        try { manifiesto = JsonSerializer.Deserialize<ManifiestoVersion>(datos, SerializacionActualizaciones.Opciones); }
        catch (JsonException) { return new(null, "Manifiesto con contenido inválido."); }
        // The JSON literal null deserializes to null without throwing, so it is caught here
        // instead.
        if (manifiesto is null) return new(null, "Manifiesto vacío.");

        var errores = ValidadorManifiesto.Validar(manifiesto);
        // All validation errors are joined with spaces into a single message.
        return errores.Count == 0 ? new(manifiesto, null) : new(null, string.Join(" ", errores));
    }
}
