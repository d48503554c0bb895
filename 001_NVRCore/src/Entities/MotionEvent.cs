/*
 * Records one motion detection for a camera, with its time and source, and an optional link to a
 * recording clip.
 */
using NVR.Core.Enums;

namespace NVR.Core.Entities;

public class MotionEvent
{
    public int Id { get; set; }
    public int CameraId { get; set; }
    public Camera? Camera { get; set; }

    public DateTimeOffset DetectedAt { get; set; }
    public MotionSource Source { get; set; }
    public int? RecordingClipId { get; set; }
    public RecordingClip? RecordingClip { get; set; }
}
