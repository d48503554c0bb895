/*
 * Holds one camera's recording options; unless set, Mode is Off, with 60-minute segments,
 * 15-second post-roll, sensitivity 50, Either motion source and 14 retention days.
 */
using NVR.Core.Enums;

namespace NVR.Core.Entities;

public class RecordingSettings
{
    public int Id { get; set; }
    public int CameraId { get; set; }
    public Camera? Camera { get; set; }

    public RecordingMode Mode { get; set; }
    public MotionSource MotionSource { get; set; } = MotionSource.Either;
    public int SegmentDurationMinutes { get; set; } = 60;
    public int PostRollSeconds { get; set; } = 15;
    public int MotionSensitivity { get; set; } = 50;
    public int? RetentionDays { get; set; } = 14;
}
