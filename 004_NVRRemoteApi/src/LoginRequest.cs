namespace NVR.Remote.Api;

/// <summary>
/// The sign-in form the client page posts as JSON.
/// </summary>
public record LoginRequest(string Username, string Password);
