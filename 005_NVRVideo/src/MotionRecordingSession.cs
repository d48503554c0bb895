/*
 * Records one camera only while motion is present. Motion from ONVIF events or from frame
 * differencing reaches OnMotion, which stamps the last-motion time and opens a Motion-triggered
 * SegmentedRecorder if none is open. A five-second timer runs CheckSilence, which disposes that
 * recorder once no motion has been seen for longer than the post-roll. _lock guards the recorder
 * and the timestamp, because timer ticks and detector events arrive on other threads. Either start
 * method is called after construction, and Dispose shuts down the timer and the sources before it
 * closes any open recorder.
 */
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Onvif;
using NVR.Video.Services;

namespace NVR.Video;

/// <summary>
/// Idle-until-motion recording session for a single camera.
///
/// Idle: keeps no video file open. Motion (either ONVIF
/// event notifications or frame differencing) opens a <see cref="SegmentedRecorder"/> and
/// records until post-roll silence elapses (no further motion for <c>postRoll</c>), after
/// which the recorder is disposed (flushed) and this session returns to idle.
/// </summary>
public class MotionRecordingSession : IDisposable
{
    private readonly IRecordingClipRepository _clipRepository;
    private readonly int _cameraId;
    private readonly string _mediaRoot;
    private readonly string _cameraFolderName;
    private readonly TimeSpan _segmentDuration;
    private readonly TimeSpan _postRoll;
    private readonly Uri _streamUri;

    private FrameGrabber? _frameGrabber;
    private MotionDetector? _motionDetector;
    private OnvifMotionMonitor? _onvifMonitor;

    private readonly object _lock = new();
    private SegmentedRecorder? _activeRecorder;
    private DateTime _lastMotionUtc = DateTime.MinValue;
    private Timer? _silenceCheckTimer;
    private bool _disposed;

    public bool IsRecording
    {
        get { lock (_lock) return _activeRecorder != null; }
    }

    public MotionRecordingSession(
        IRecordingClipRepository clipRepository,
        int cameraId,
        string cameraFolderName,
        string mediaRoot,
        TimeSpan segmentDuration,
        TimeSpan postRoll,
        Uri streamUri)
    {
        _clipRepository = clipRepository;
        _cameraId = cameraId;
        _cameraFolderName = cameraFolderName;
        _mediaRoot = mediaRoot;
        _segmentDuration = segmentDuration;
        _postRoll = postRoll;
        _streamUri = streamUri;

        // The timer runs from construction whether or not a source was started, checking every 5
        // s. A recording therefore ends between postRoll and postRoll + 5 s after the last motion:
        // with a 30 s post-roll and motion at 0 s, it closes at 30–35 s.
        _silenceCheckTimer = new Timer(_ => CheckSilence(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>Starts continuous lightweight frame analysis for motion detection (fallback mode).</summary>
    public void StartFrameDiff(int sensitivity)
    {
        _frameGrabber = new FrameGrabber();
        _motionDetector = new MotionDetector { SensitivityPercent = sensitivity };

        // Frames flow from the grabber to the detector to OnMotion; the detector keeps the
        // previous frame to difference against.
        _frameGrabber.FrameReady += (_, frame) => _motionDetector.ProcessFrame(frame);
        _motionDetector.MotionDetected += (_, _) => OnMotion();

        _frameGrabber.Start(_streamUri);
    }

    /// <summary>Starts ONVIF event subscription for true camera-reported motion (preferred mode).</summary>
    public void StartOnvifEvents(string eventsServiceUrl, string? username, string? password)
    {
        _onvifMonitor = new OnvifMotionMonitor();
        _onvifMonitor.MotionDetected += (_, _) => OnMotion();
        _onvifMonitor.Start(eventsServiceUrl, username, password);
    }

    private void OnMotion()
    {
        lock (_lock)
        {
            _lastMotionUtc = DateTime.UtcNow;

            // While a recorder is open, each motion event only refreshes the timestamp. The
            // _disposed check stops a late event from opening a new recorder after Dispose.
            if (_activeRecorder == null && !_disposed)
            {
                _activeRecorder = new SegmentedRecorder(
                    _clipRepository,
                    _cameraId,
                    RecordingTriggerType.Motion,
                    _mediaRoot,
                    _cameraFolderName,
                    _segmentDuration);
                _activeRecorder.Start(_streamUri);
            }
        }
    }

    private void CheckSilence()
    {
        lock (_lock)
        {
            // Repeated motion keeps pushing _lastMotionUtc forward, so one continuous burst stays
            // in a single recorder.
            if (_activeRecorder != null && DateTime.UtcNow - _lastMotionUtc > _postRoll)
            {
                _activeRecorder.Dispose();
                _activeRecorder = null;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _silenceCheckTimer?.Dispose();
        _frameGrabber?.Dispose();
        _onvifMonitor?.Dispose();

        // Closing the recorder under the lock keeps it from racing an OnMotion or CheckSilence
        // that is already in progress.
        lock (_lock)
        {
            _activeRecorder?.Dispose();
            _activeRecorder = null;
        }
    }
}
