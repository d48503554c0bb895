/*
 * Describes one recorded file for a camera: its path, start time, trigger type and size, plus an
 * end time that stays null until set.
 */
using NVR.Core.Enums;

namespace NVR.Core.Entities;

public class RecordingClip
{
    public int Id { get; set; }
    public int CameraId { get; set; }
    public Camera? Camera { get; set; }

    public required string FilePath { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public RecordingTriggerType TriggerType { get; set; }
    public long FileSizeBytes { get; set; }
}
