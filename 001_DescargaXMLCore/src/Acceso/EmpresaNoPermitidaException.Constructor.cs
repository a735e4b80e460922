/*
 * Builds the access-denied exception: the message names the refused company id, and the same id
 * stays in EmpresaId for callers.
 */
namespace DescargaXML.Core.Acceso;

public sealed partial class EmpresaNoPermitidaException
{
    public EmpresaNoPermitidaException(int empresaId)
        : base($"No tienes acceso a la empresa {empresaId}.")
    {
        EmpresaId = empresaId;
    }
}
