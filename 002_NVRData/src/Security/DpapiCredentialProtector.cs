/*
 * Encrypts and decrypts credential strings with Windows DPAPI in current-user scope, turning text
 * into UTF-8 bytes and ciphertext into Base64. Unprotect needs the same user account and the same
 * entropy bytes used by Protect, otherwise DPAPI throws instead of returning text.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using NVR.Core.Interfaces;

namespace NVR.Data.Security;

[SupportedOSPlatform("windows")]
public class DpapiCredentialProtector : ICredentialProtector
{
    // Entropy ties the protected data to this application, not just the user.
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("NVR.CredentialProtector.v1");

    public string Protect(string plaintext)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(plaintext);
        var encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    public string Unprotect(string ciphertext)
    {
        // Input must be Base64 as produced by Protect; any other text fails here, before DPAPI is
        // reached.
        var encrypted = Convert.FromBase64String(ciphertext);
        var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(decrypted);
    }
}
