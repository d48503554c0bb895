/*
 * Describes one camera: the host, credentials and ONVIF port used to reach it, the stream profile
 * and URI it uses, its maker details, what its last connection test found, and its optional
 * recording settings.
 */
using NVR.Core.Enums;

namespace NVR.Core.Entities;

public class Camera
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public required string Host { get; set; }
    public required string Username { get; set; }
    public required string EncryptedPassword { get; set; }
    public int OnvifPort { get; set; } = 80;
    public bool Enabled { get; set; } = true;
    public string? OnvifProfileToken { get; set; }
    public string? StreamUri { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public bool SupportsOnvifEvents { get; set; }

    /// <summary>
    /// Until a test result is stored, this is Unknown and LastTestFailureStage is None, the first
    /// member of each enum.
    /// </summary>
    public CameraTestResult LastTestResult { get; set; }
    public TestFailureStage LastTestFailureStage { get; set; }
    public string? LastTestMessage { get; set; }
    public DateTimeOffset? LastTestedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public RecordingSettings? RecordingSettings { get; set; }
}
