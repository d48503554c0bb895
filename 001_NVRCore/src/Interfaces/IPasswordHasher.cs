/*
 * Hashes passwords and checks a password against a stored hash.
 */
namespace NVR.Core.Interfaces;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
}
