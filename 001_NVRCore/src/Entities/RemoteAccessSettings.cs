/*
 * Remote access options: off by default, port 8443, certificate path and signing key.
 */
namespace NVR.Core.Entities;

public class RemoteAccessSettings
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public int Port { get; set; } = 8443;
    public string? CertificatePath { get; set; }
    public string? EncryptedJwtSigningKey { get; set; }
}
