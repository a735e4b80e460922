namespace DescargaXML.Dalriren;

/// <summary>
/// Error devuelto por el SDK, con el código y el mensaje para el cliente.
/// </summary>
public sealed class DalrirenApiException : Exception
{
    /// <summary>
    /// The message stays technical. The code and the client message are optional and may be null.
    /// </summary>
    public DalrirenApiException(string mensaje, int? codigo = null, string? mensajeCliente = null)
        : base(mensaje)
    {
        Codigo = codigo;
        MensajeCliente = mensajeCliente;
    }

    /// <summary>Código que devolvió el SDK, si lo hay.</summary>
    public int? Codigo { get; }

    /// <summary>Mensaje para el cliente.</summary>
    public string? MensajeCliente { get; }
}
