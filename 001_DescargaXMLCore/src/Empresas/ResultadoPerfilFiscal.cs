namespace DescargaXML.Core.Empresas;

/// <summary>
/// Resultado de una operación sobre el agregado del perfil fiscal.
/// La razón del fallo es siempre el mensaje humano que debe verse en la interfaz.
/// </summary>
public sealed record ResultadoPerfilFiscal(bool Exito, string? Error)
{
    /// <summary>
    /// Success always carries a null Error; every failure goes through Falla with a message.
    /// </summary>
    public static ResultadoPerfilFiscal Ok() => new(true, null);

    public static ResultadoPerfilFiscal Falla(string error) => new(false, error);
}
