namespace NVR.Video.Services;

/// <summary>
/// Video frame holding raw pixel data together with its width and height.
/// </summary>
public record VideoFrame(byte[] Data, int Width, int Height);
