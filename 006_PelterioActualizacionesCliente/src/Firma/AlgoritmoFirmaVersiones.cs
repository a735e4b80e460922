/*
 * Fixes the signature encoding as IEEE P1363 fixed-length r and s concatenation, not DER.
 */
namespace Pelterio.Actualizaciones.Cliente.Firma;

using System.Security.Cryptography;

internal static class AlgoritmoFirmaVersiones
{
    public const DSASignatureFormat Formato = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
}
