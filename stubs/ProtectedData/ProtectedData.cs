// Replacement for System.Security.Cryptography.ProtectedData (Windows DPAPI), used off Windows
// where the package throws PlatformNotSupportedException. Only the members the NVR calls.
// Data is sealed with AES-GCM under a random key kept in a file in the user's profile; the
// entropy is bound in as associated data, so other entropy or altered data throws
// CryptographicException as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(scope), TagSize);
        // AesGcm throws AuthenticationTagMismatchException, a CryptographicException, on altered
        // data or other entropy.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] GetKey(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.CurrentUser
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var path = Path.Combine(folder, ".dpapi-replacement", "key");
        lock (KeyLock)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
