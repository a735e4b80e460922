/*
 * Serializes the manifest to UTF-8 JSON and signs those exact bytes. It then packs the kid, the
 * base64 data and the base64 signature into a SobreManifiesto. VerificadorManifiestos verifies and
 * deserializes the same bytes, so what is signed is exactly what gets read back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Firma;

/// <summary>
/// Firma manifiestos con ECDSA P-256 y SHA-256, con la misma lógica que usa la
/// verificación.
/// </summary>
public sealed class FirmadorManifiestos
{
    private readonly ECDsa _llave;

    public FirmadorManifiestos(ECDsa llavePrivada, string kid)
    {
        if (string.IsNullOrWhiteSpace(kid)) throw new ArgumentException("El kid es obligatorio.", nameof(kid));
        // Only the key size is checked here. Any key whose size is not 256 bits is rejected.
        if (llavePrivada.KeySize != 256) throw new ArgumentException("La llave debe ser ECDSA P-256.", nameof(llavePrivada));
        _llave = llavePrivada;
        Kid = kid;
    }

    public string Kid { get; }

    public SobreManifiesto Firmar(ManifiestoVersion manifiesto)
    {
        var datos = JsonSerializer.SerializeToUtf8Bytes(manifiesto, SerializacionActualizaciones.Opciones);
        // The fixed-field format must match the one VerificadorManifiestos passes to VerifyData.
        var firma = _llave.SignData(datos, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SobreManifiesto(Kid, Convert.ToBase64String(datos), Convert.ToBase64String(firma));
    }
}
