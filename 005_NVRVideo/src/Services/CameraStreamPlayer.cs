using LibVLCSharp.Shared;

namespace NVR.Video.Services;

/// <summary>A single camera's LibVLC player with reconnect backoff.</summary>
public class CameraStreamPlayer : IDisposable
{
    /// <summary>
    /// Retry schedule: 5 s → 10 s → 30 s cap,
    /// resetting once the stream reports <see cref="MediaPlayerState.Playing"/>.
    /// </summary>
    private static readonly TimeSpan[] BackoffSchedule =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
    ];

    public MediaPlayer Player { get; } = new(LibVlcRuntime.Instance);

    /// <summary>Raised with a short human-readable status line for the UI overlay.</summary>
    public event EventHandler<string>? StatusChanged;

    private Media? _media;
    private CancellationTokenSource? _lifetimeCts;   // lives for the whole player
    private Uri? _streamUri;
    private int _backoffIndex;
    private bool _disposed;
    private readonly object _connectLock = new();

    /// <summary>Begins playback of <paramref name="streamUri"/>, reconnecting on failures.</summary>
    public void Start(Uri streamUri)
    {
        _streamUri = streamUri;
        _lifetimeCts = new CancellationTokenSource();

        Player.Playing += OnPlaying;
        Player.EncounteredError += OnEncounteredError;
        Player.EndReached += OnEndReached;

        Connect();
    }

    private void Connect()
    {
        // Dispose takes the same lock to set _disposed, so it waits for an attempt in progress.
        lock (_connectLock)
        {
            if (_disposed || _streamUri is null) return;

            StatusChanged?.Invoke(this, "Connecting…");

            // Each attempt builds a fresh Media with its options and releases the previous one.
            _media?.Dispose();
            _media = new Media(LibVlcRuntime.Instance, _streamUri);
            // Force TCP interleaved RTSP — the most NAT/guest-network friendly
            // transport, important when the viewer is a phone on the same LAN.
            _media.AddOption(":rtsp-tcp");
            _media.AddOption(":network-caching=800");
            Player.Play(_media);
        }
    }

    private void OnPlaying(object? sender, EventArgs e)
    {
        _backoffIndex = 0;                       // healthy again — reset backoff
        StatusChanged?.Invoke(this, "Live");
    }

    private void OnEncounteredError(object? sender, EventArgs e) => ScheduleReconnect("Stream error");

    private void OnEndReached(object? sender, EventArgs e) => ScheduleReconnect("Stream ended");

    private void ScheduleReconnect(string reason)
    {
        if (_disposed || _lifetimeCts is null || _lifetimeCts.IsCancellationRequested) return;

        // The index is clamped, so every failure after the third waits the final 30 s. For
        // example, index 5 reads entry 2.
        var delay = BackoffSchedule[Math.Min(_backoffIndex, BackoffSchedule.Length - 1)];
        _backoffIndex++;
        StatusChanged?.Invoke(this, $"{reason} — reconnecting in {delay.TotalSeconds:0}s…");

        // Read the token now, because Dispose later disposes the source and the delayed task must
        // not touch it.
        var token = _lifetimeCts.Token;
        // Connect runs on a thread-pool thread here, so StatusChanged can be raised off the UI
        // thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token);
                // The check catches a cancellation that lands just as the delay finishes. Connect
                // also rechecks _disposed under the lock Dispose takes.
                if (!token.IsCancellationRequested) Connect();
            }
            catch (TaskCanceledException)
            {
                // cancelled by Dispose — nothing to do
            }
        }, token);
    }

    public void Dispose()
    {
        lock (_connectLock)
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Cancel first so pending reconnect delays end before the player is torn down.
        _lifetimeCts?.Cancel();

        Player.Playing -= OnPlaying;
        Player.EncounteredError -= OnEncounteredError;
        Player.EndReached -= OnEndReached;

        Player.Stop();
        _media?.Dispose();
        Player.Dispose();
        _lifetimeCts?.Dispose();
    }
}
