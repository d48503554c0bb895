/*
 * Drives RecordingCoordinator against the fixture camera, a temp SQLite database and a temp media
 * folder. Each step calls TickAsync directly, then checks IsCameraRecording, the clip rows and the
 * .mkv files on disk. The cases cover continuous and motion-triggered recording, with motion from
 * frame differences or ONVIF events. They also cover retention, the loop's response to a missing
 * media root, pause, changed settings and deleted cameras, and CameraStreamPlayer's status
 * messages. Closing a segment, by stopping, restarting or disposing the coordinator, is what
 * stores its clip row, so tests that expect a clip first make a recording end.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Data.Security;
using NVR.Data.Services;
using NVR.Stubs.OnvifCamera;
using NVR.Video.Services;

namespace NVR.Tests;

[Collection("camera")]
public class RecordingTests : IDisposable
{
    /// <summary>
    /// This bounds every poll for recording state, segment data and clip rows.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly CameraFixture _fixture;
    private readonly TestDatabase _db = new();
    private readonly CameraRepository _cameras;
    private readonly RecordingClipRepository _clips;
    private readonly AppSettingsRepository _settings;
    /// <summary>
    /// The same protector encrypts the camera password here and is handed to the coordinator, which
    /// needs it to decrypt that password before connecting.
    /// </summary>
    private readonly DpapiCredentialProtector _protector = new();
    private readonly RecordingCoordinator _coordinator;
    /// <summary>
    /// A GUID makes the folder unique per test instance, and Dispose deletes it with everything
    /// written inside.
    /// </summary>
    private readonly string _mediaRoot = Path.Combine(Path.GetTempPath(), $"nvr-media-{Guid.NewGuid():N}");

    public RecordingTests(CameraFixture fixture)
    {
        _fixture = fixture;
        _cameras = new CameraRepository(_db.Factory);
        _clips = new RecordingClipRepository(_db.Factory);
        _settings = new AppSettingsRepository(_db.Factory);
        _coordinator = new RecordingCoordinator(_cameras, _clips, _settings, _protector, NullLogger<RecordingCoordinator>.Instance);
    }

    /// <summary>
    /// The coordinator is disposed first; as the frame-difference test shows, disposing it can
    /// still store clip rows, which need the database. Only then are the database file and media
    /// folder removed.
    /// </summary>
    public void Dispose()
    {
        _coordinator.Dispose();
        _db.Dispose();
        if (Directory.Exists(_mediaRoot)) Directory.Delete(_mediaRoot, true);
    }

    /// <summary>
    /// Until this runs the settings have no media root, and the loop test shows a tick then starts
    /// nothing.
    /// </summary>
    private async Task UseMediaRootAsync()
    {
        var settings = await _settings.GetAsync();
        settings.MediaRootFolder = _mediaRoot;
        await _settings.SaveAsync(settings);
    }

    /// <summary>
    /// The name "Front Door" becomes a folder under the media root, which CameraFolder relies on.
    /// onvifPort lets a test aim the camera at a device other than the fixture's.
    /// </summary>
    private Task<Camera> AddCameraAsync(RecordingSettings settings, bool supportsEvents = false, int? onvifPort = null) =>
        _cameras.AddAsync(new Camera
        {
            Name = "Front Door",
            Host = "127.0.0.1",
            OnvifPort = onvifPort ?? _fixture.Options.Port,
            Username = _fixture.Options.Username,
            EncryptedPassword = _protector.Protect(_fixture.Options.Password),
            StreamUri = _fixture.Camera.StreamUri,
            SupportsOnvifEvents = supportsEvents,
            RecordingSettings = settings,
        });

    private async Task<List<RecordingClip>> ClipsAsync(int cameraId) =>
        await _clips.GetByCameraAndDateRangeAsync(cameraId, DateTimeOffset.MinValue, DateTimeOffset.MaxValue);

    /// <summary>
    /// Polls every 200 ms until at least count clips exist or the timeout passes. It then returns
    /// the earliest clip by StartTime, or null if none appeared, so the caller's assertion reports
    /// the failure.
    /// </summary>
    private async Task<RecordingClip?> WaitForClipAsync(int cameraId, int count = 1)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while ((await ClipsAsync(cameraId)).Count < count && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        return (await ClipsAsync(cameraId)).OrderBy(c => c.StartTime).FirstOrDefault();
    }

    /// <summary>
    /// Only an .mkv file over 4096 bytes counts, so a just-created or empty segment file does not
    /// pass as recorded data.
    /// </summary>
    private Task<bool> SegmentHasDataAsync() => CameraFixture.WaitUntilAsync(
        () => Directory.Exists(CameraFolder) && Directory.GetFiles(CameraFolder, "*.mkv").Any(f => new FileInfo(f).Length > 4096), Timeout);

    /// <summary>
    /// The path is media root, camera name, then the local date of the moment it is read, formatted
    /// yyyy-MM-dd.
    /// </summary>
    private string CameraFolder => Path.Combine(_mediaRoot, "Front Door", DateTimeOffset.Now.ToString("yyyy-MM-dd"));

    [Fact]
    public async Task Continuous_WritesASegmentAndStoresItsClipOnStop()
    {
        await UseMediaRootAsync();
        var camera = await AddCameraAsync(new RecordingSettings { Mode = RecordingMode.Continuous });

        // One tick sees the enabled continuous camera and starts its recording.
        await _coordinator.TickAsync(CancellationToken.None);

        Assert.True(_coordinator.IsCameraRecording(camera.Id));
        Assert.True(await SegmentHasDataAsync());

        // The camera is reloaded so the update writes the current stored row with only Enabled
        // changed.
        camera = (await _cameras.GetByIdAsync(camera.Id))!;
        camera.Enabled = false;
        await _cameras.UpdateAsync(camera);
        // The next tick finds the camera disabled and stops it, closing the segment, which stores
        // its clip.
        await _coordinator.TickAsync(CancellationToken.None);

        Assert.False(_coordinator.IsCameraRecording(camera.Id));
        var clip = await WaitForClipAsync(camera.Id);
        Assert.NotNull(clip);
        Assert.Equal(RecordingTriggerType.Continuous, clip.TriggerType);
        Assert.True(clip.EndTime > clip.StartTime);
        // The stored size must equal the file's size on disk, so the size is taken after the file
        // is finished.
        Assert.Equal(new FileInfo(clip.FilePath).Length, clip.FileSizeBytes);
        Assert.StartsWith(CameraFolder, clip.FilePath);
    }

    [Fact]
    public async Task MotionByFrameDifference_StartsARecordingThatLeavesAMotionClip()
    {
        await UseMediaRootAsync();
        // Sensitivity 100 lets the fixture's changing video set off frame-difference motion.
        var camera = await AddCameraAsync(new RecordingSettings
        {
            Mode = RecordingMode.MotionTriggered, MotionSource = MotionSource.FrameDiff, MotionSensitivity = 100,
        });

        await _coordinator.TickAsync(CancellationToken.None);

        // Recording starts only once motion is detected in the decoded frames, after the tick
        // returns, so the state is polled.
        Assert.True(await CameraFixture.WaitUntilAsync(() => _coordinator.IsCameraRecording(camera.Id), Timeout));
        Assert.True(await SegmentHasDataAsync());
        // Disposing the coordinator ends the recording and stores its clip. Dispose runs again in
        // the class's Dispose, so this second call has to do no harm.
        _coordinator.Dispose();
        var clip = await WaitForClipAsync(camera.Id);
        Assert.Equal(RecordingTriggerType.Motion, clip?.TriggerType);
    }

    [Fact]
    public async Task MotionByOnvifEvents_StartsARecording()
    {
        await UseMediaRootAsync();
        var camera = await AddCameraAsync(new RecordingSettings
        {
            Mode = RecordingMode.MotionTriggered, MotionSource = MotionSource.OnvifEvents,
        }, supportsEvents: true);

        await _coordinator.TickAsync(CancellationToken.None);

        // The fixture camera alternates motion phases, so four periods cover waiting out a false
        // phase and reaching a true one.
        Assert.True(await CameraFixture.WaitUntilAsync(() => _coordinator.IsCameraRecording(camera.Id), _fixture.Options.MotionPeriod * 4));
    }

    [Fact]
    public async Task MotionByOnvifEvents_ResolvesTheEventsAddressOnTheTickAfterTheCameraAnswersAgain()
    {
        await UseMediaRootAsync();
        // This test gets its own device on fresh ports, with discovery off. That way the camera's
        // ONVIF port can be dead on the first tick and alive on the second.
        var options = new OnvifCameraOptions
        {
            Port = CameraFixture.FreePort(), VideoPort = CameraFixture.FreePort(), Username = _fixture.Options.Username,
            Password = _fixture.Options.Password, MotionPeriod = _fixture.Options.MotionPeriod, Discovery = false,
        };
        var camera = await AddCameraAsync(new RecordingSettings
        {
            Mode = RecordingMode.MotionTriggered, MotionSource = MotionSource.OnvifEvents,
        }, supportsEvents: true, onvifPort: options.Port);

        // Nothing answers on the camera's ONVIF port yet.
        await _coordinator.TickAsync(CancellationToken.None);
        using var device = new OnvifCameraStandIn(options);
        device.Start();
        // Passing requires the failed lookup on the first tick not to stick: this tick must fetch
        // the events address again and start the motion monitor.
        await _coordinator.TickAsync(CancellationToken.None);

        Assert.True(await CameraFixture.WaitUntilAsync(() => _coordinator.IsCameraRecording(camera.Id), options.MotionPeriod * 4));
    }

    [Fact]
    public async Task Retention_DeletesExpiredClipsAndTheirFiles_KeepsNewerOnes()
    {
        await UseMediaRootAsync();
        // Mode Off means the tick starts no recording, so only retention acts. With RetentionDays
        // = 7, the clip from 8 days ago is past the limit and the one from 6 days ago is not.
        var camera = await AddCameraAsync(new RecordingSettings { Mode = RecordingMode.Off, RetentionDays = 7 });
        Directory.CreateDirectory(_mediaRoot);
        var oldFile = Path.Combine(_mediaRoot, "old.mkv");
        var newFile = Path.Combine(_mediaRoot, "new.mkv");
        File.WriteAllText(oldFile, "old");
        File.WriteAllText(newFile, "new");
        await _clips.AddAsync(new RecordingClip { CameraId = camera.Id, FilePath = oldFile, StartTime = DateTimeOffset.UtcNow.AddDays(-8) });
        await _clips.AddAsync(new RecordingClip { CameraId = camera.Id, FilePath = newFile, StartTime = DateTimeOffset.UtcNow.AddDays(-6) });

        await _coordinator.TickAsync(CancellationToken.None);

        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
        // Retention must remove both the expired file and its row, leaving only the newer clip.
        Assert.Equal([newFile], (await ClipsAsync(camera.Id)).Select(c => c.FilePath));
    }

    [Fact]
    public async Task Loop_NoMediaRootStartsNothing_PauseStops_ChangedSettingRestarts_DeletedCameraIsTornDown()
    {
        var camera = await AddCameraAsync(new RecordingSettings { Mode = RecordingMode.Continuous });
        // No media root has been set yet, so this tick must leave the continuous camera idle.
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.False(_coordinator.IsCameraRecording(camera.Id));

        await UseMediaRootAsync();
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.True(_coordinator.IsCameraRecording(camera.Id));
        // A segment stores a clip row only once it holds data.
        Assert.True(await SegmentHasDataAsync());

        // The restart closes the running segment, which stores its clip, and opens a new one.
        camera = (await _cameras.GetByIdAsync(camera.Id))!;
        // Changing the segment length makes the next tick restart the recording with the new
        // settings.
        camera.RecordingSettings!.SegmentDurationMinutes = 30;
        await _cameras.UpdateAsync(camera);
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.True(_coordinator.IsCameraRecording(camera.Id));
        // The restart closed the first segment, so its clip row now exists.
        Assert.NotNull(await WaitForClipAsync(camera.Id));

        // While paused, a tick stops recording, and the first tick after unpausing starts it
        // again.
        _coordinator.IsPaused = true;
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.False(_coordinator.IsCameraRecording(camera.Id));
        _coordinator.IsPaused = false;
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.True(_coordinator.IsCameraRecording(camera.Id));

        // A camera gone from the database must be torn down by the next tick, not left recording.
        await _cameras.DeleteAsync(camera.Id);
        await _coordinator.TickAsync(CancellationToken.None);
        Assert.False(_coordinator.IsCameraRecording(camera.Id));
    }

    [Fact]
    public async Task StreamPlayer_ReportsConnectingThenLive_AndTheBackOffOnADeadUrl()
    {
        // StatusChanged is raised off the test thread, so the list is read and written under a
        // lock. The helper waits until the condition holds or the timeout passes, then returns a
        // copy and disposes the player.
        async Task<List<string>> StatusesAsync(string url, Func<List<string>, bool> until)
        {
            var statuses = new List<string>();
            using var player = new CameraStreamPlayer();
            player.StatusChanged += (_, s) => { lock (statuses) statuses.Add(s); };
            player.Start(new Uri(url));
            await CameraFixture.WaitUntilAsync(() => { lock (statuses) return until(statuses); }, Timeout);
            lock (statuses) return statuses.ToList();
        }

        var live = await StatusesAsync(_fixture.Camera.StreamUri, s => s.Contains("Live"));
        // Only the first two statuses are compared, since more may follow after "Live".
        Assert.Equal(["Connecting…", "Live"], live.Take(2));

        // Nothing listens on a free port, so the stream fails. The second status must announce a
        // 5-second wait before reconnecting.
        var dead = await StatusesAsync($"http://127.0.0.1:{CameraFixture.FreePort()}/live.ts", s => s.Count >= 2);
        Assert.Equal(["Connecting…", "Stream error — reconnecting in 5s…"], dead.Take(2));
    }
}
