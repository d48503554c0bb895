// Replacement for the System.Drawing.Common members that NVR's JpegEncoder calls, used off
// Windows where GDI+ is missing. Pixels are taken as opaque 32-bit BGRA, as GDI+ does when it
// writes a JPEG, and encoded with SkiaSharp.
using System.Drawing.Imaging;
using SkiaSharp;

namespace System.Drawing
{
    /// <summary>
    /// Keeps Bitmap pixels in a SkiaSharp bitmap. Unlike System.Drawing, LockBits ignores the
    /// flags, the format and the rectangle's origin, and the constructor and Save throw
    /// NotSupportedException for anything but 32bpp ARGB and JPEG.
    /// </summary>
    public sealed class Bitmap : IDisposable
    {
        private readonly SKBitmap _bitmap;

        public Bitmap(int width, int height, PixelFormat format)
        {
            if (format != PixelFormat.Format32bppArgb)
                throw new NotSupportedException($"Pixel format {format} is not supported.");
            _bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        }

        public BitmapData LockBits(Rectangle rect, ImageLockMode flags, PixelFormat format) =>
            new() { Scan0 = _bitmap.GetPixels(), Stride = _bitmap.RowBytes, Width = rect.Width, Height = rect.Height };

        public void UnlockBits(BitmapData bitmapdata) => _bitmap.NotifyPixelsChanged();

        public void Save(Stream stream, ImageFormat format)
        {
            if (format != ImageFormat.Jpeg)
                throw new NotSupportedException("Only JPEG is supported.");
            if (!_bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, 75))
                throw new InvalidOperationException("JPEG encoding failed.");
        }

        public void Dispose() => _bitmap.Dispose();
    }
}

namespace System.Drawing.Imaging
{
    public enum PixelFormat
    {
        Format32bppArgb = 2498570
    }

    public enum ImageLockMode
    {
        ReadOnly = 1,
        WriteOnly = 2,
        ReadWrite = 3
    }

    public sealed class BitmapData
    {
        public IntPtr Scan0 { get; set; }
        public int Stride { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public sealed class ImageFormat
    {
        private ImageFormat() { }

        public static ImageFormat Jpeg { get; } = new();
    }
}
