/*
 * Protect turns plaintext into a token; Unprotect takes such a token back.
 */
namespace DescargaXML.Core.Security;

public interface ISecretProtector
{
    string Protect(string plaintext);

    string Unprotect(string token);
}
