/*
 * Marks whether a clip came from continuous or motion recording.
 */
namespace NVR.Core.Enums;

public enum RecordingTriggerType
{
    Continuous,
    Motion
}
