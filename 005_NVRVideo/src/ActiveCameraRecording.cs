using NVR.Video.Services;

namespace NVR.Video;

/// <summary>
/// Per-camera runtime recording state. Disposing this tears down whatever capture path
/// is currently active.
/// </summary>
internal class ActiveCameraRecording : IDisposable
{
    public required RecordingSettingsSnapshot AppliedSettings { get; init; }

    public SegmentedRecorder? ContinuousRecorder { get; init; }

    public MotionRecordingSession? MotionSession { get; init; }

    /// <summary>Set while the ONVIF events address could not be resolved; each tick tries again.</summary>
    public bool OnvifEventsPending { get; set; }

    /// <summary>
    /// A continuous recorder always counts as recording; a motion session counts only while its
    /// recorder is open.
    /// </summary>
    public bool IsActivelyRecording => ContinuousRecorder != null || (MotionSession?.IsRecording ?? false);

    /// <summary>
    /// Only the capture path that was set is non-null, so disposing both is harmless.
    /// </summary>
    public void Dispose()
    {
        ContinuousRecorder?.Dispose();
        MotionSession?.Dispose();
    }
}
