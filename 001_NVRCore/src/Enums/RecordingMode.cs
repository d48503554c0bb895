/*
 * How a camera records: not at all, always, or on motion.
 */
namespace NVR.Core.Enums;

public enum RecordingMode
{
    Off,
    Continuous,
    MotionTriggered
}
