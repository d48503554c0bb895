namespace NVR.Video;

/// <summary>
/// Shared helper for embedding ONVIF-discovered credentials into an RTSP URI.
/// </summary>
public static class RtspUriHelper
{
    /// <summary>
    /// Credentials are percent-escaped so characters such as '@' or ':' in a password cannot break
    /// the URI authority.
    /// </summary>
    public static Uri WithCredentials(string streamUri, string? username, string? password)
    {
        var uri = new Uri(streamUri);
        // With no username the URI is returned unchanged, even if a password was given.
        if (string.IsNullOrEmpty(username))
            return uri;

        return new UriBuilder(uri)
        {
            UserName = Uri.EscapeDataString(username),
            Password = Uri.EscapeDataString(password ?? string.Empty)
        }.Uri;
    }
}
