using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

/// <summary>
/// Outcome of a sign-in; User is set only on success, Message only on refusal.
/// </summary>
public record LoginResult(bool Success, User? User, string? Message);
