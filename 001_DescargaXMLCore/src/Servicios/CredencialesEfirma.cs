namespace DescargaXML.Core.Servicios;

/// <summary>
/// Las llaves CSD de la empresa, en bruto, para que el SAT la reconozca como la autoridad del XML. Viajan del canal
/// de un auxiliar al servidor por el responsable, recién tomadas de SatUtilidades, y el llamador las pone a cero al
/// terminar. No se guardan ni se escriben a disco: el servidor las usa y las olvida. Tampoco se imprimen: el texto
/// del registro las oculta.
/// </summary>
public sealed record CredencialesEfirma(byte[] Cer, byte[] Key, string Password)
{
    /// <summary>
    /// Records print every property by default, so this override keeps the certificate, key and
    /// password out of any log.
    /// </summary>
    public override string ToString() =>
        "CredencialesEfirma { Cer = [redacted], Key = [redacted], Password = [redacted] }";
}
