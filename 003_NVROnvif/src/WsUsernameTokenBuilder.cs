/*
 * Builds a wsse:Security element carrying the username, a password digest, a random nonce and a
 * creation time; OnvifSoapClient places it in soap:Header, building one per authenticated request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace NVR.Onvif;

/// <summary>
/// Builds a WS-UsernameToken PasswordDigest SOAP header element.
///
/// PasswordDigest = Base64( SHA1( Nonce + utf8(Created) + utf8(Password) ) )
///
/// ONVIF clients must produce a fresh token per request (nonce must not be reused).
/// XDocument/XElement throughout — no XmlDocument.
/// </summary>
internal static class WsUsernameTokenBuilder
{
    public static XElement BuildSecurityHeader(string username, string password)
    {
        // Sixteen bytes from the cryptographic random generator, which is 24 characters once
        // Base64-encoded in the Nonce element.
        var nonceBytes = RandomNumberGenerator.GetBytes(16);
        // Millisecond UTC time with a Z suffix; this same string is hashed and also sent in
        // Created, so the camera can recompute the digest.
        var created    = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        var createdBytes  = Encoding.UTF8.GetBytes(created);
        var passwordBytes = Encoding.UTF8.GetBytes(password);

        // The buffer holds the nonce, then the Created bytes, then the password bytes; with a
        // 24-character timestamp and a 3-byte password it is 16 + 24 + 3 = 43 bytes.
        var combined = new byte[nonceBytes.Length + createdBytes.Length + passwordBytes.Length];
        Buffer.BlockCopy(nonceBytes,    0, combined, 0,                                   nonceBytes.Length);
        Buffer.BlockCopy(createdBytes,  0, combined, nonceBytes.Length,                   createdBytes.Length);
        Buffer.BlockCopy(passwordBytes, 0, combined, nonceBytes.Length + createdBytes.Length, passwordBytes.Length);

        // SHA-1 produces 20 bytes, which Base64 encodes as 28 characters.
        var digest = Convert.ToBase64String(SHA1.HashData(combined));

        XNamespace wsse = OnvifNamespaces.Wsse;
        XNamespace wsu  = OnvifNamespaces.Wsu;

        // The Type and EncodingType attributes tell the service that Password holds a digest and
        // that Nonce is Base64, which it needs in order to verify the digest.
        return new XElement(wsse + "Security",
            new XAttribute(XNamespace.Xmlns + "wsse", wsse.NamespaceName),
            new XElement(wsse + "UsernameToken",
                new XAttribute(XNamespace.Xmlns + "wsu", wsu.NamespaceName),
                new XElement(wsse + "Username", username),
                new XElement(wsse + "Password",
                    digest,
                    new XAttribute("Type", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest")),
                new XElement(wsse + "Nonce",
                    Convert.ToBase64String(nonceBytes),
                    new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary")),
                new XElement(wsu + "Created", created)));
    }
}
