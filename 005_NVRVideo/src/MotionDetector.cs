using NVR.Video.Services;

namespace NVR.Video;

/// <summary>
/// Heuristic motion detector that compares consecutive grayscale frames and fires once
/// per cooldown window when the percentage of changed pixels exceeds a tunable threshold.
/// Intended as a practical fallback when a camera does not expose ONVIF motion events.
/// </summary>
public class MotionDetector
{
    private const int PixelChangeThreshold = 25;
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(10);

    private byte[]? _previousGray;
    private DateTime _lastTriggerUtc = DateTime.MinValue;

    /// <summary>0 (least sensitive) to 100 (most sensitive); mapped to a changed-pixel percentage threshold.</summary>
    public int SensitivityPercent { get; set; } = 50;

    public event EventHandler? MotionDetected;

    public void ProcessFrame(VideoFrame frame)
    {
        // The first frame, or one of a different size, only becomes the baseline and can never
        // trigger.
        var gray = ToGrayscale(frame.Data);

        if (_previousGray != null && _previousGray.Length == gray.Length)
        {
            var changedPixels = 0;
            for (var i = 0; i < gray.Length; i++)
            {
                // A pixel counts as changed only if its gray level moves by more than 25 out of
                // 255.
                if (Math.Abs(gray[i] - _previousGray[i]) > PixelChangeThreshold)
                    changedPixels++;
            }

            var changedPercent = changedPixels * 100.0 / gray.Length;
            // At sensitivity 50 the threshold is 0.5 + 0.5 × 10 = 5.5% of pixels; values outside
            // 0–100 push it past the stated range.
            var threshold = 0.5 + ((100 - SensitivityPercent) / 100.0) * 10.0; // ~10.5% (least sensitive) to ~0.5% (most sensitive) changed

            // After a trigger, further motion is ignored for 10 s, so continuous motion fires at
            // most once every 10 seconds.
            if (changedPercent >= threshold && DateTime.UtcNow - _lastTriggerUtc > Cooldown)
            {
                _lastTriggerUtc = DateTime.UtcNow;
                MotionDetected?.Invoke(this, EventArgs.Empty);
            }
        }

        _previousGray = gray;
    }

    private static byte[] ToGrayscale(byte[] bgra)
    {
        var pixelCount = bgra.Length / 4;
        var gray = new byte[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            var offset = i * 4;
            var b = bgra[offset];
            var g = bgra[offset + 1];
            var r = bgra[offset + 2];
            // Integer luma weights 0.299, 0.587 and 0.114 scaled by 1000; white gives 255000 /
            // 1000 = 255.
            gray[i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
        }

        return gray;
    }
}
