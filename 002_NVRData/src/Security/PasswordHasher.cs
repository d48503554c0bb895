/*
 * Hashes passwords with BCrypt in enhanced mode at work factor 12 and verifies them in that same
 * mode.
 */
using NVR.Core.Interfaces;

namespace NVR.Data.Security;

public class PasswordHasher : IPasswordHasher
{
    public string Hash(string password) => BCrypt.Net.BCrypt.EnhancedHashPassword(password, 12);

    public bool Verify(string password, string hash) => BCrypt.Net.BCrypt.EnhancedVerify(password, hash);
}
