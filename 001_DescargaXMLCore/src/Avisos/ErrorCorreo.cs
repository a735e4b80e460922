namespace DescargaXML.Core.Avisos;

/// <summary>Falla al enviar un correo, con un mensaje que ya se puede mostrar al usuario.</summary>
public sealed class ErrorCorreo : Exception
{
    public ErrorCorreo(string mensaje) : base(mensaje) { }

    public ErrorCorreo(string mensaje, Exception interna) : base(mensaje, interna) { }
}
