using System.Security.Cryptography;
using System.Text.Json;
using Pelterio.Licencias.Cliente.Contrato;

namespace Pelterio.Licencias.Cliente.Firma;

/// <summary>
/// Firma los <see cref="DatosLicencia"/> con la llave privada ECDSA P-256 del
/// emisor.
///
/// La firma se produce sobre los bytes JSON canónicos de los datos; el
/// verificador del cliente reconstruye esos mismos bytes a partir del campo
/// <c>datos</c> del sobre (encapsulados en Base64), así que no hace falta una
/// canonicalización compleja en ninguno de los dos lados.
/// </summary>
public sealed class FirmadorLicencias : IDisposable
{
    private readonly ECDsa _llave;

    /// <param name="pemPrivado">Llave privada P-256 en PEM (PKCS#8).</param>
    /// <param name="kid">Identificador de la llave pública correspondiente.</param>
    public FirmadorLicencias(string pemPrivado, string kid)
    {
        // Checked first, so a missing kid fails before any key material is imported.
        if (string.IsNullOrWhiteSpace(kid))
        {
            throw new ArgumentException("El kid es obligatorio.", nameof(kid));
        }

        _llave = ECDsa.Create();
        _llave.ImportFromPem(pemPrivado);

        // The size is only known after import, and a key of any other size is rejected here.
        if (_llave.KeySize != 256)
        {
            throw new ArgumentException("La llave debe ser ECDSA P-256.", nameof(pemPrivado));
        }

        Kid = kid;
    }

    /// <summary>Identificador de la llave que firma — ira dentro del sobre.</summary>
    public string Kid { get; }

    /// <summary>Devuelve un sobre listo para serializar a <c>{kid, datos, firma}</c>.</summary>
    public SobreLicencia Firmar(DatosLicencia datos)
    {
        // These exact bytes are both signed and sent as Base64, so the verifier checks them as
        // received and never has to re-serialize.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(datos, SerializacionLicencias.Opciones);
        // Fixed-field P1363 gives a 64-byte signature for P-256, which is the format the verifier
        // expects; a DER signature would not verify.
        var firma = _llave.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return new SobreLicencia(
            Kid,
            Convert.ToBase64String(bytes),
            Convert.ToBase64String(firma));
    }

    /// <summary>
    /// Firma los datos del registro de empresas activas con el prefijo de
    /// dominio de <see cref="AlgoritmoFirma"/>. Los campos serializados formarán
    /// el comprobante consumido por la auditoría del cliente.
    /// </summary>
    public SobreRegistro FirmarRegistro(DatosRegistro datos)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(datos, SerializacionLicencias.Opciones);
        // The prefix enters only the signed input. Datos carries the bare JSON, and the verifier
        // adds the prefix back.
        var protegidos = AlgoritmoFirma.BytesRegistro(bytes);
        var firma = _llave.SignData(protegidos, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return new SobreRegistro(Kid, Convert.ToBase64String(bytes), Convert.ToBase64String(firma));
    }

    /// <summary>Exporta la llave pública correspondiente en formato PEM (SPKI) — útil para incluir en releases del cliente.</summary>
    public string ExportarLlavePublicaPem() => _llave.ExportSubjectPublicKeyInfoPem();

    public void Dispose() => _llave.Dispose();
}
