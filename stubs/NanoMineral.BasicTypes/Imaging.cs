// Stand-in for the NanoMineral imaging utilities (LockedBitmap, GrayscaleFileLoader) and for
// OpenCvSharp.Extensions' BitmapConverter.ToMat (OpenCvSharp4.Extensions is not served).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace Fei.Applications.NanoMineral.Utils
{
    /// <summary>A bitmap's pixels held in memory for editing; written back on Dispose.</summary>
    public sealed class LockedBitmap : IDisposable
    {
        private readonly Bitmap bitmap;
        private readonly BitmapData data;
        private readonly byte[] pixels;
        private readonly int bytesPerPixel;
        private readonly bool write;

        private LockedBitmap(Bitmap bitmap, ImageLockMode mode)
        {
            bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            if (bytesPerPixel != 1 && bytesPerPixel != 3 && bytesPerPixel != 4)
            {
                throw new NotSupportedException($"Pixel format {bitmap.PixelFormat} is not supported");
            }

            this.bitmap = bitmap;
            write = mode != ImageLockMode.ReadOnly;
            data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, bitmap.PixelFormat);
            pixels = new byte[Math.Abs(data.Stride) * bitmap.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }

        public static LockedBitmap CreateReadWrite(Bitmap bitmap) => new LockedBitmap(bitmap, ImageLockMode.ReadWrite);

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        /// <summary>
        /// Sets every pixel of <paramref name="region"/> (clipped to the image) whose mask value [y, x, 0] (relative to the
        /// region) is not 0 to <paramref name="value"/>: the palette index of an 8-bit image, else each colour channel
        /// (alpha left as it is). A null mask sets the whole region.
        /// </summary>
        public void SetRegion(Rectangle region, byte[,,] mask, byte value)
        {
            var clipped = Rectangle.Intersect(region, new Rectangle(0, 0, Width, Height));
            for (var y = clipped.Top; y < clipped.Bottom; y++)
            {
                for (var x = clipped.Left; x < clipped.Right; x++)
                {
                    if (mask != null)
                    {
                        int my = y - region.Y, mx = x - region.X;
                        if (my >= mask.GetLength(0) || mx >= mask.GetLength(1) || mask[my, mx, 0] == 0)
                        {
                            continue;
                        }
                    }

                    var offset = y * data.Stride + x * bytesPerPixel;
                    for (var c = 0; c < Math.Min(bytesPerPixel, 3); c++)
                    {
                        pixels[offset + c] = value;
                    }
                }
            }
        }

        public void Dispose()
        {
            if (write)
            {
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }

            bitmap.UnlockBits(data);
        }
    }
}

namespace Fei.Applications.NanoMineral.Utils.FileLoading
{
    /// <summary>
    /// Loads a grayscale image file (8- or 16-bit TIFF, or any format System.Drawing reads) as 8-bit gray levels.
    /// System.Drawing (libgdiplus) reads it: OpenCV's own libtiff must not be mixed with the system one that libgdiplus loads.
    /// </summary>
    public sealed class GrayscaleFileLoader : IDisposable
    {
        private byte[] gray;

        public GrayscaleFileLoader(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException($"The image file {path} does not exist", path);
            }

            using (var image = Image.FromFile(path))
            using (var argb = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(argb))
                {
                    graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                }

                Width = argb.Width;
                Height = argb.Height;
                var data = argb.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[Width * 4];
                    gray = new byte[Width * Height];
                    for (var y = 0; y < Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        for (var x = 0; x < Width; x++)
                        {
                            // BGRA in memory; luminance (equal to the level when R = G = B)
                            gray[y * Width + x] = (byte)((114 * row[4 * x] + 587 * row[4 * x + 1] + 299 * row[4 * x + 2] + 500) / 1000);
                        }
                    }
                }
                finally
                {
                    argb.UnlockBits(data);
                }
            }
        }

        public int Width { get; }
        public int Height { get; }

        /// <summary>The image as a 24-bit bitmap of gray pixels (R = G = B = gray level).</summary>
        public Bitmap ToBitmap()
        {
            if (gray == null)
            {
                throw new ObjectDisposedException(nameof(GrayscaleFileLoader));
            }

            var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                var row = new byte[data.Stride];
                for (var y = 0; y < Height; y++)
                {
                    for (var x = 0; x < Width; x++)
                    {
                        row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = gray[y * Width + x];
                    }

                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }

        public void Dispose()
        {
            gray = null;
        }
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// The bitmap's pixels as a Mat: 8-bit indexed (palette indices) as CV_8UC1, 16-bit gray as CV_16UC1,
        /// 24-bit as CV_8UC3 (BGR), 32-bit as CV_8UC4 (BGRA).
        /// </summary>
        public static Mat ToMat(System.Drawing.Bitmap bitmap)
        {
            MatType type;
            switch (bitmap.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    type = MatType.CV_8UC1;
                    break;
                case PixelFormat.Format16bppGrayScale:
                    type = MatType.CV_16UC1;
                    break;
                case PixelFormat.Format24bppRgb:
                    type = MatType.CV_8UC3;
                    break;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                    type = MatType.CV_8UC4;
                    break;
                default:
                    throw new NotSupportedException($"Pixel format {bitmap.PixelFormat} is not supported");
            }

            var mat = new Mat(bitmap.Height, bitmap.Width, type);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                var rowBytes = (int)(bitmap.Width * mat.ElemSize());
                var row = new byte[rowBytes];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, rowBytes);
                    Marshal.Copy(row, 0, mat.Ptr(y), rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return mat;
        }
    }
}
