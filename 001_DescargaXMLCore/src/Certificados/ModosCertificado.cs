namespace DescargaXML.Core.Certificados;

/// <summary>Los tres modos de HTTPS y, en cada uno, por qué no se puede usar.</summary>
public sealed record ModosCertificado(
    EstadoModo TsPlus,
    EstadoModo LetsEncrypt,
    EstadoModo Manual);
