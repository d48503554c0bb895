using NVR.Core.Entities;
using NVR.Core.Enums;

namespace NVR.Video.Services;

/// <summary>
/// Immutable snapshot of the settings that affect a camera's recording plan, so the
/// orchestrator can tell whether an edit warrants restarting that camera's capture.
/// </summary>
internal record RecordingSettingsSnapshot(
    RecordingMode Mode,
    MotionSource MotionSource,
    int SegmentMinutes,
    int PostRollSeconds,
    int Sensitivity)
{
    /// <summary>Captures the recording-affecting fields of <paramref name="s"/>.</summary>
    public static RecordingSettingsSnapshot From(RecordingSettings s) => new(
        s.Mode, s.MotionSource, s.SegmentDurationMinutes, s.PostRollSeconds, s.MotionSensitivity);
}
