/*
 * Copies a frame's raw pixels into a locked 32-bit bitmap, then saves the bitmap to memory as JPEG
 * and returns the bytes.
 */
using NVR.Video.Services;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NVR.Remote.Api.Streaming;

/// <summary>
/// Encodes 32-bit BGRA <see cref="VideoFrame"/> instances to JPEG bytes using System.Drawing.Common.
/// </summary>
[SupportedOSPlatform("windows")]
public static class JpegEncoder
{
    public static byte[] Encode(VideoFrame frame)
    {
        using var bitmap = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, frame.Width, frame.Height);
        var bitmapData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The data goes in as one block from Scan0, so it must already match the bitmap
            // layout. For 640x480 that means 2560 bytes per row and 1,228,800 bytes in all.
            Marshal.Copy(frame.Data, 0, bitmapData.Scan0, frame.Data.Length);
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }
}
