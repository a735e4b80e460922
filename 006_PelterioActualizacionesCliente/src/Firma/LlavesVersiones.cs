namespace Pelterio.Actualizaciones.Cliente.Firma;

/// <summary>
/// Llaves públicas de firma del manifiesto, por kid.
///
/// El cliente solo instala versiones cuyo manifiesto verifica con una de estas
/// llaves.
/// </summary>
public static class LlavesVersiones
{
    /// <summary>Llaves de producción por kid, en PEM de clave pública.</summary>
    public static readonly IReadOnlyDictionary<string, string> Produccion = new Dictionary<string, string>
    {
        ["pelterio-versiones-1"] = """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXV9RolB+tDm1p8HI3wtQP3zYYxoD
            Sb/UsFLIcJTCRMUqEL42qOZ3YdRF3ZljCtuKYyGtk/bwSSG5GsEB5fKqTg==
            -----END PUBLIC KEY-----
            """,
    };
}
