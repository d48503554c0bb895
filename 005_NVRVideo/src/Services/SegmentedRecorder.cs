using LibVLCSharp.Shared;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;

namespace NVR.Video.Services;

/// <summary>
/// Records an RTSP stream to fixed-length MKV segments on disk, cycling to a new file every
/// segment duration. Each segment becomes a <see cref="RecordingClip"/> row.
/// </summary>
/// <remarks>
/// This uses LibVLC's stream-output muxing (<c>:sout=#std{...}</c>) rather than decoding and
/// re-encoding in-process: the RTSP frames are demuxed and written straight into an MKV
/// container with no transcoding. Rotation closes the current segment, then starts the next one.
/// </remarks>
public class SegmentedRecorder : IDisposable
{
    private readonly IRecordingClipRepository _clipRepository;
    private readonly int _cameraId;
    private readonly RecordingTriggerType _triggerType;
    private readonly string _mediaRoot;
    private readonly string _cameraFolderName;
    private readonly TimeSpan _segmentDuration;

    private Uri? _streamUri;
    private MediaPlayer? _player;
    private Media? _media;
    private Timer? _rotationTimer;
    private string? _currentFilePath;
    private DateTimeOffset _currentSegmentStart;
    private bool _disposed;
    private readonly object _segmentLock = new();

    /// <summary>Raised when the recording stream reports an error or a segment's clip row cannot be saved.</summary>
    public event EventHandler<string>? Error;

    public SegmentedRecorder(
        IRecordingClipRepository clipRepository,
        int cameraId,
        RecordingTriggerType triggerType,
        string mediaRoot,
        string cameraFolderName,
        TimeSpan segmentDuration)
    {
        _clipRepository = clipRepository;
        _cameraId = cameraId;
        _triggerType = triggerType;
        _mediaRoot = mediaRoot;
        _cameraFolderName = SanitizeFolderName(cameraFolderName);
        _segmentDuration = segmentDuration;
    }

    public void Start(Uri streamUri)
    {
        _streamUri = streamUri;
        OpenNewSegment();
        // The timer fires on a thread-pool thread, so Rotate and Stop take the same lock, and a
        // rotation that waited for a Stop finds the timer gone and opens nothing.
        _rotationTimer = new Timer(_ => Rotate(), null, _segmentDuration, _segmentDuration);
    }

    private void Rotate()
    {
        lock (_segmentLock)
        {
            if (_disposed || _rotationTimer is null) return;
            CloseCurrentSegment();
            OpenNewSegment();
        }
    }

    private void OpenNewSegment()
    {
        if (_disposed || _streamUri is null) return;

        // Local time is used, so folders and file names follow the machine's calendar day, while
        // retention compares against UTC.
        _currentSegmentStart = DateTimeOffset.Now;
        var dayFolder = Path.Combine(_mediaRoot, _cameraFolderName, _currentSegmentStart.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(dayFolder);
        // Names have one-second resolution; two segments opened in the same second would share a
        // path.
        _currentFilePath = Path.Combine(dayFolder, $"{_currentSegmentStart:yyyy-MM-dd_HH-mm-ss}.mkv");

        _media = new Media(LibVlcRuntime.Instance, _streamUri);
        _media.AddOption(":rtsp-tcp");
        // Backslashes become forward slashes and commas are escaped, because a raw comma would end
        // the option list inside #std{...}.
        _media.AddOption(":sout=#std{access=file,mux=mkv,dst=" + EscapeSoutPath(_currentFilePath) + "}");
        // The player is created once and reused across segments; only the Media is replaced on
        // each rotation.
        _media.AddOption(":sout-keep");
        _media.AddOption(":sout-mux-caching=3000");

        if (_player is null)
        {
            _player = new MediaPlayer(LibVlcRuntime.Instance);
            _player.EncounteredError += OnEncounteredError;
        }

        _player.Play(_media);
    }

    private void OnEncounteredError(object? sender, EventArgs e) =>
        Error?.Invoke(this, $"Recording stream error for {_currentFilePath}");

    private void CloseCurrentSegment()
    {
        // The player must stop before the size is read, so the muxer has flushed and closed the
        // file.
        _player?.Stop();
        _media?.Dispose();
        _media = null;

        if (_currentFilePath is null) return;
        var filePath = _currentFilePath;
        var start = _currentSegmentStart;
        var end = DateTimeOffset.Now;
        _currentFilePath = null;

        long fileSize = 0;
        try
        {
            if (File.Exists(filePath))
            {
                fileSize = new FileInfo(filePath).Length;
            }
        }
        catch (IOException)
        {
            // size unreadable: treated as empty below.
        }

        // Files under 1 KB are left on disk but get no clip row, so retention cleanup will never
        // delete them.
        if (fileSize < 1024)
        {
            return; // connection failed before any frames were written.
        }

        var clip = new RecordingClip
        {
            CameraId = _cameraId,
            FilePath = filePath,
            StartTime = start,
            EndTime = end,
            TriggerType = _triggerType,
            FileSizeBytes = fileSize,
        };

        // Fire-and-forget save: the next segment starts recording without waiting for it; a failed
        // save is reported through Error.
        _ = _clipRepository.AddAsync(clip).ContinueWith(
            t => Error?.Invoke(this, $"Could not save the clip row for {filePath}: {t.Exception!.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Stop()
    {
        lock (_segmentLock)
        {
            _rotationTimer?.Dispose();
            _rotationTimer = null;
            CloseCurrentSegment();
        }
    }

    private static string EscapeSoutPath(string path) =>
        path.Replace("\\", "/").Replace(",", "\\,");

    private static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    public void Dispose()
    {
        // Setting _disposed first makes a timer callback already queued for Rotate return early
        // instead of opening a new segment.
        if (_disposed) return;
        _disposed = true;

        Stop();
        if (_player is not null)
        {
            _player.EncounteredError -= OnEncounteredError;
            _player.Dispose();
        }
    }
}
