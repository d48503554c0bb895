/*
 * Converts a credential string to a protected form and back again.
 */
namespace NVR.Core.Interfaces;

public interface ICredentialProtector
{
    string Protect(string plaintext);
    string Unprotect(string ciphertext);
}
