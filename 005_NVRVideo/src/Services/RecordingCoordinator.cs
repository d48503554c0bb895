using Microsoft.Extensions.Logging;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;
using NVR.Onvif;

namespace NVR.Video.Services;

/// <summary>
/// Manages the continuous/motion-triggered recording loop for all cameras. On each tick it
/// reconciles the set of live recording sessions against the current camera configuration:
/// starting a session for any camera that needs one, restarting it when its recording
/// settings change, or disposing it when the camera is disabled or its feature toggled off.
/// </summary>
public class RecordingCoordinator : IDisposable
{
    private readonly ICameraRepository _cameraRepository;
    private readonly IRecordingClipRepository _clipRepository;
    private readonly IAppSettingsRepository _appSettingsRepository;
    private readonly ICredentialProtector _credentialProtector;
    private readonly ILogger<RecordingCoordinator> _logger;
    private readonly OnvifSoapClient _onvifClient = new();
    private readonly Dictionary<int, ActiveCameraRecording> _active = new();

    // Volatile: may be set from another thread than the loop that reads it.
    private volatile bool _isPaused;

    public bool IsPaused { get => _isPaused; set => _isPaused = value; }

    public bool IsCameraRecording(int cameraId) =>
        _active.TryGetValue(cameraId, out var c) && c.IsActivelyRecording;

    public RecordingCoordinator(
        ICameraRepository cameraRepository,
        IRecordingClipRepository clipRepository,
        IAppSettingsRepository appSettingsRepository,
        ICredentialProtector credentialProtector,
        ILogger<RecordingCoordinator> logger)
    {
        _cameraRepository = cameraRepository;
        _clipRepository = clipRepository;
        _appSettingsRepository = appSettingsRepository;
        _credentialProtector = credentialProtector;
        _logger = logger;
    }

    /// <summary>One reconciliation pass; call this on a fixed cadence from a background loop.</summary>
    public async Task TickAsync(CancellationToken ct)
    {
        // The settings row is read on every tick, so changing the media root takes effect on the
        // next pass without a restart.
        var mediaRoot = (await _appSettingsRepository.GetAsync(ct)).MediaRootFolder;
        var cameras = await _cameraRepository.GetAllAsync(ct);
        var cameraIds = cameras.Select(c => c.Id).ToHashSet();

        // Tear down sessions whose camera was deleted outright.
        foreach (var orphanedId in _active.Keys.Where(id => !cameraIds.Contains(id)).ToList())
        {
            _active[orphanedId].Dispose();
            _active.Remove(orphanedId);
        }

        // Without a media root there is nowhere to write clips.
        if (string.IsNullOrWhiteSpace(mediaRoot))
        {
            // Sessions already running are left untouched here; only new starts and retention
            // cleanup are skipped.
            return;
        }

        foreach (var camera in cameras)
        {
            await SyncCameraAsync(camera, mediaRoot, ct);
        }

        await RunRetentionCleanupAsync(cameras, ct);
    }

    private async Task SyncCameraAsync(Camera camera, string mediaRoot, CancellationToken ct)
    {
        var settings = camera.RecordingSettings;
        // Pausing is handled as "should not record", so every live session is disposed on the next
        // tick and restarted once the pause is lifted.
        var shouldRecord = !IsPaused && camera.Enabled && settings is not null && settings.Mode != RecordingMode.Off
            && !string.IsNullOrWhiteSpace(camera.StreamUri);

        if (!shouldRecord)
        {
            if (_active.Remove(camera.Id, out var stale))
            {
                stale.Dispose();
            }

            return;
        }

        var snapshot = RecordingSettingsSnapshot.From(settings!);
        // Snapshot equality decides restarts: an unchanged configuration keeps the session and its
        // open segment, while any difference discards and rebuilds it.
        if (_active.TryGetValue(camera.Id, out var existing) && existing.AppliedSettings == snapshot)
        {
            // An events address that could not be resolved at start is looked up again, without
            // restarting the session.
            if (existing.OnvifEventsPending && await TryResolveEventsUrlAsync(camera, ct) is { } retriedEventsUrl)
            {
                existing.MotionSession!.StartOnvifEvents(retriedEventsUrl, camera.Username, _credentialProtector.Unprotect(camera.EncryptedPassword));
                existing.OnvifEventsPending = false;
            }

            return; // already running with the right config
        }

        // settings changed (or first start): tear down the old session before starting a new one
        existing?.Dispose();
        _active.Remove(camera.Id);

        var cameraPassword = _credentialProtector.Unprotect(camera.EncryptedPassword);
        var credentialedStreamUrl = RtspUriHelper.WithCredentials(camera.StreamUri, camera.Username, cameraPassword);
        // A zero or negative segment length is raised to one minute so the rotation timer never
        // gets a zero period.
        var segmentDuration = TimeSpan.FromMinutes(Math.Max(1, settings!.SegmentDurationMinutes));

        if (settings.Mode == RecordingMode.Continuous)
        {
            var recorder = new SegmentedRecorder(
                _clipRepository, camera.Id, RecordingTriggerType.Continuous, mediaRoot, camera.Name, segmentDuration);
            recorder.Error += (_, message) => _logger.LogWarning("Camera {CameraName}: {Message}", camera.Name, message);
            recorder.Start(credentialedStreamUrl);

            _active[camera.Id] = new ActiveCameraRecording
            {
                AppliedSettings = snapshot,
                ContinuousRecorder = recorder,
            };
            return;
        }

        // The post-roll is raised to at least 5 seconds, so a setting of 0 still records 5 seconds
        // after motion ends.
        var motionSession = new MotionRecordingSession(
            _clipRepository,
            camera.Id,
            camera.Name,
            mediaRoot,
            segmentDuration,
            TimeSpan.FromSeconds(Math.Max(5, settings.PostRollSeconds)),
            credentialedStreamUrl);

        if (settings.MotionSource is MotionSource.FrameDiff or MotionSource.Either)
        {
            motionSession.StartFrameDiff(settings.MotionSensitivity);
        }

        // "is A or B && c" parses as "(is A or B) && c", so the ONVIF capability flag applies only
        // to the event sources.
        var onvifEventsPending = false;
        if (settings.MotionSource is MotionSource.OnvifEvents or MotionSource.Either && camera.SupportsOnvifEvents)
        {
            var eventsUrl = await TryResolveEventsUrlAsync(camera, ct);
            // If the events address cannot be resolved, the session keeps running with frame-diff
            // only, or with no trigger when ONVIF was the sole source, and the next tick retries.
            if (eventsUrl is not null)
            {
                motionSession.StartOnvifEvents(eventsUrl, camera.Username, cameraPassword);
            }

            onvifEventsPending = eventsUrl is null;
        }

        _active[camera.Id] = new ActiveCameraRecording
        {
            AppliedSettings = snapshot,
            MotionSession = motionSession,
            OnvifEventsPending = onvifEventsPending,
        };
    }

    // Looks up the events service address from the device's capabilities; null when that fails.
    private async Task<string?> TryResolveEventsUrlAsync(Camera camera, CancellationToken ct)
    {
        try
        {
            var deviceServiceUrl = $"http://{camera.Host}:{camera.OnvifPort}/onvif/device_service";
            var cameraPassword = _credentialProtector.Unprotect(camera.EncryptedPassword);
            // Any failure, including cancellation, turns into null here instead of ending the
            // whole tick.
            var capabilities = await _onvifClient.GetCapabilitiesAsync(deviceServiceUrl, camera.Username, cameraPassword, ct);
            return capabilities.EventsXAddr;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task RunRetentionCleanupAsync(List<Camera> cameras, CancellationToken ct)
    {
        foreach (var camera in cameras)
        {
            var retentionDays = camera.RecordingSettings?.RetentionDays;
            // Zero, negative or missing retention means clips for that camera are never deleted.
            if (retentionDays is null or <= 0)
            {
                continue; // 0/null = keep forever
            }

            // Example: RetentionDays = 7 at noon UTC on the 10th gives a cutoff of noon UTC on the
            // 3rd.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays.Value);
            var expired = await _clipRepository.GetOlderThanAsync(camera.Id, cutoff, ct);
            foreach (var clip in expired)
            {
                try
                {
                    if (File.Exists(clip.FilePath))
                    {
                        File.Delete(clip.FilePath);
                    }
                }
                catch (IOException)
                {
                    continue; // file in use/locked: leave the row, try again next pass
                }

                // The row is deleted even when the file was already missing, so stale index rows
                // are cleaned up too.
                await _clipRepository.DeleteAsync(clip.Id, ct);
            }
        }
    }

    public void Dispose()
    {
        // Disposing only ends sessions; no repository or ONVIF client cleanup happens here.
        foreach (var session in _active.Values)
        {
            session.Dispose();
        }

        _active.Clear();
    }
}
