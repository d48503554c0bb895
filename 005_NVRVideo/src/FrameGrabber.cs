/*
 * Decodes an RTSP stream offscreen into one fixed 320x240 BGRA buffer through LibVLC video
 * callbacks, and raises FrameReady with a copy of at most one frame every 500 ms. The constructor
 * fixes the format and registers the callbacks. Start opens the stream over TCP, and Stop releases
 * the media. Dispose stops playback before it frees the native buffer.
 */
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using NVR.Video.Services;

namespace NVR.Video;

/// <summary>
/// Lightweight background RTSP decoder using LibVLCSharp's video callback API.
/// Rendered offscreen at a reduced resolution and rate purely for motion analysis —
/// not displayed in the UI and not used for recording.
/// </summary>
public class FrameGrabber : IDisposable
{
    private const int Width = 320;
    private const int Height = 240;
    private const int BytesPerPixel = 4; // RV32 = BGRA
    /// <summary>
    /// Pitch is 320 × 4 = 1280 bytes per row, so FrameByteCount is 1280 × 240 = 307,200 bytes, the
    /// size of both the native buffer and each copied frame.
    /// </summary>
    private const uint Pitch = Width * BytesPerPixel;
    private const int FrameByteCount = (int)(Pitch * Height);

    private static readonly TimeSpan MinFrameInterval = TimeSpan.FromMilliseconds(500);

    private readonly MediaPlayer _player;
    private readonly nint _buffer = Marshal.AllocHGlobal(FrameByteCount);
    /// <summary>
    /// The callbacks are held in fields so the delegates stay alive while native LibVLC holds
    /// pointers to them.
    /// </summary>
    private readonly MediaPlayer.LibVLCVideoLockCb _lockCallback;
    private readonly MediaPlayer.LibVLCVideoUnlockCb _unlockCallback;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCallback;

    private Media? _media;
    private DateTime _lastFrameUtc = DateTime.MinValue;
    private bool _disposed;

    public event EventHandler<VideoFrame>? FrameReady;

    public FrameGrabber()
    {
        _player = new MediaPlayer(LibVlcRuntime.Instance);

        _lockCallback = LockCallback;
        _unlockCallback = UnlockCallback;
        _displayCallback = DisplayCallback;

        _player.SetVideoFormat("RV32", Width, Height, Pitch);
        _player.SetVideoCallbacks(_lockCallback, _unlockCallback, _displayCallback);
    }

    public void Start(Uri streamUri)
    {
        _media = new Media(LibVlcRuntime.Instance, streamUri);
        _media.AddOption(":rtsp-tcp");
        _media.AddOption(":network-caching=1000");
        _player.Play(_media);
    }

    public void Stop()
    {
        _player.Stop();
        _media?.Dispose();
        _media = null;
    }

    private nint LockCallback(nint opaque, nint planes)
    {
        // LibVLC decodes each picture into this one unmanaged buffer; RV32 has a single plane, so
        // one pointer is enough.
        Marshal.WriteIntPtr(planes, _buffer);
        return IntPtr.Zero;
    }

    private static void UnlockCallback(nint opaque, nint picture, nint planes)
    {
    }

    private void DisplayCallback(nint opaque, nint picture)
    {
        var now = DateTime.UtcNow;
        // _lastFrameUtc starts at MinValue, so the first frame always passes. With frames at 0,
        // 300 and 520 ms, the 300 ms frame is dropped.
        if (now - _lastFrameUtc < MinFrameInterval)
            return;

        _lastFrameUtc = now;

        // A fresh array per frame means the next decode into the shared buffer cannot overwrite
        // data already handed to subscribers.
        var data = new byte[FrameByteCount];
        Marshal.Copy(_buffer, data, 0, FrameByteCount);

        FrameReady?.Invoke(this, new VideoFrame(data, Width, Height));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        Stop();
        _player.Dispose();
        Marshal.FreeHGlobal(_buffer);
    }
}
