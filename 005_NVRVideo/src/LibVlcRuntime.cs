using LibVLCSharp.Shared;

namespace NVR.Video;

/// <summary>
/// Provides a single, lazily-initialized <see cref="LibVLC"/> instance for the
/// whole application, avoiding the native-resource anti-pattern of creating a
/// new LibVLC instance per camera.
/// </summary>
public static class LibVlcRuntime
{
    /// <summary>
    /// The factory runs once on first access, and Lazy's default thread-safe mode means concurrent
    /// callers share one native instance.
    /// </summary>
    private static readonly Lazy<LibVLC> LazyInstance = new(() =>
    {
        // Core.Initialize loads the native libvlc libraries and must run before the LibVLC
        // constructor.
        LibVLCSharp.Shared.Core.Initialize();
        return new LibVLC();
    });

    public static LibVLC Instance => LazyInstance.Value;
}
