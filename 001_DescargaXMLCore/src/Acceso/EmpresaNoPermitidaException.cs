namespace DescargaXML.Core.Acceso;

/// <summary>Se pidió una empresa que el usuario no tiene permitida.</summary>
public sealed partial class EmpresaNoPermitidaException : Exception
{
    /// <summary>
    /// The requested id that failed the ExigirAsync check.
    /// </summary>
    public int EmpresaId { get; }
}
