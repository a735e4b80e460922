namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Se lanza al intentar modificar un mes marcado como cerrado.
/// </summary>
public sealed class MesCerradoException : InvalidOperationException
{
    /// <summary>
    /// Handlers catching InvalidOperationException also catch this; the message passes through
    /// unchanged.
    /// </summary>
    public MesCerradoException(string mensaje) : base(mensaje)
    {
    }
}
