/*
 * Outcome of a camera connection test; Unknown is the default value.
 */
namespace NVR.Core.Enums;

public enum CameraTestResult
{
    Unknown,
    Success,
    Failed
}
