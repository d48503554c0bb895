using NVR.Core.Enums;

namespace NVR.Core.Interfaces;

/// <summary>
/// What to test: the camera's host, ONVIF port and credentials.
/// </summary>
public record CameraTestRequest(string Host, int Port, string Username, string Password);

/// <summary>
/// Outcome of a connection test; on failure FailureStage names the first stage that failed.
/// </summary>
public record CameraTestResultInfo(
    bool Success,
    TestFailureStage FailureStage,
    string Message,
    string? StreamUri,
    string? Manufacturer,
    string? Model,
    bool SupportsOnvifEvents,
    string? ProfileToken);
