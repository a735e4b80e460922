using System.Text.Json;

namespace DescargaXML.Core.Certificados;

/// <summary>
/// Lo que se guarda (cifrado) en la solicitud del modo manual para que la tarea de certificados
/// lo instale: el PFX con su contraseña, o el certificado, la llave y la cadena en PEM.
/// </summary>
public sealed record PayloadCertificadoManual(
    string Dominio,
    byte[]? Pfx,
    string? Contrasena,
    string? CertificadoPem,
    string? LlavePem,
    string? CadenaPem)
{
    public string Serializar() => JsonSerializer.Serialize(this);

    public static PayloadCertificadoManual Deserializar(string json)
        => JsonSerializer.Deserialize<PayloadCertificadoManual>(json)
            ?? throw new InvalidOperationException("El certificado guardado está vacío.");
}
