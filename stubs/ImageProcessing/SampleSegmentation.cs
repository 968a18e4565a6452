// Stand-in for the ImageProcessing.SampleSegmentation library: finds the grains of a BSE tile image for the Centroid scan map.
// Particles are the 8-connected regions brighter than the particle threshold; within each particle the grains are the 8-connected
// regions brighter than BackgroundThreshold. Regions smaller than the minimum size (equivalent circle diameter) are dropped.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ClassifiedResult.Interface.Particles;
using ImageProcessing.ParticleProcessing;

namespace ImageProcessing.SampleSegmentation
{
    public sealed class MicronsPerPixel
    {
        private MicronsPerPixel()
        {
        }
    }

    public sealed class LengthMicrons
    {
        private LengthMicrons()
        {
        }
    }

    /// <summary>A finite double tagged with its unit.</summary>
    public struct StronglyTypedDouble<TUnit>
    {
        private StronglyTypedDouble(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static StronglyTypedDouble<TUnit> Create(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a finite {typeof(TUnit).Name} value");
            }

            return new StronglyTypedDouble<TUnit>(value);
        }

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Settings of the particle search: gray level threshold (0..255), pixel size, minimum particle size.</summary>
    public class ParticleSplitterSettings
    {
        public ParticleSplitterSettings(short intensityThreshold, StronglyTypedDouble<MicronsPerPixel> pixelSize, StronglyTypedDouble<LengthMicrons> minimumParticleSize)
        {
            IntensityThreshold = intensityThreshold;
            PixelSize = pixelSize;
            MinimumParticleSize = minimumParticleSize;
        }

        public short IntensityThreshold { get; }
        public StronglyTypedDouble<MicronsPerPixel> PixelSize { get; }
        public StronglyTypedDouble<LengthMicrons> MinimumParticleSize { get; }
    }

    /// <summary>Settings of the grain search: gray level threshold (0..255), pixel size and minimum grain size in microns.</summary>
    public class GrainSegmentationSettings
    {
        public short BackgroundThreshold { get; set; }
        public double BsePixelSizeInMicrons { get; set; }
        public double MinimumGrainSizeInMicrons { get; set; }
    }

    public class SampleSegmentationSettings
    {
        public ParticleSplitterSettings ParticleSplitterSettings { get; set; }
        public GrainSegmentationSettings GrainSegmentationSettings { get; set; }
    }

    /// <summary>Writes the settings as key=value lines (invariant culture); no settings give an empty text.</summary>
    public class SampleSegmentationSettingsFileHandler
    {
        public string WriteToMemory(SampleSegmentationSettings settings)
        {
            var text = new StringBuilder();
            var particles = settings?.ParticleSplitterSettings;
            var grains = settings?.GrainSegmentationSettings;
            if (particles != null)
            {
                Append(text, "ParticleSplitterSettings.IntensityThreshold", particles.IntensityThreshold);
                Append(text, "ParticleSplitterSettings.PixelSizeInMicrons", particles.PixelSize.Value);
                Append(text, "ParticleSplitterSettings.MinimumParticleSizeInMicrons", particles.MinimumParticleSize.Value);
            }

            if (grains != null)
            {
                Append(text, "GrainSegmentationSettings.BackgroundThreshold", grains.BackgroundThreshold);
                Append(text, "GrainSegmentationSettings.BsePixelSizeInMicrons", grains.BsePixelSizeInMicrons);
                Append(text, "GrainSegmentationSettings.MinimumGrainSizeInMicrons", grains.MinimumGrainSizeInMicrons);
            }

            return text.ToString();
        }

        private static void Append(StringBuilder text, string key, double value)
        {
            text.Append(key).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        }
    }

    public interface ISampleSegmentor
    {
        GrainSegmentationAlgorithm GrainSegmentationAlgorithm { get; set; }
        ParticleSplitterAlgorithm ParticleSplitAlgorithm { get; set; }

        void FindGrainsForDrawing(string imageFile, ParticleSplitterSettings particleSplitterSettings, GrainSegmentationSettings grainSegmentationSettings,
            CancellationToken cancellationToken, Action<IEnumerable<GrainRegion>> foundGrains);
    }

    /// <summary>
    /// Thresholds the image file's gray levels (mean of R, G, B: 0..255). A pixel is foreground when its gray level is above the threshold.
    /// The grains of each particle are reported through foundGrains as soon as the particle is done. The stand-in has one
    /// segmentation: the algorithm choices are kept but do not change the result.
    /// </summary>
    public class SampleSegmentor : ISampleSegmentor
    {
        public GrainSegmentationAlgorithm GrainSegmentationAlgorithm { get; set; } = GrainSegmentationAlgorithm.NadeauPetersVersion;
        public ParticleSplitterAlgorithm ParticleSplitAlgorithm { get; set; } = ParticleSplitterAlgorithm.New;

        public void FindGrainsForDrawing(string imageFile, ParticleSplitterSettings particleSplitterSettings, GrainSegmentationSettings grainSegmentationSettings,
            CancellationToken cancellationToken, Action<IEnumerable<GrainRegion>> foundGrains)
        {
            if (particleSplitterSettings == null) throw new ArgumentNullException(nameof(particleSplitterSettings));
            if (grainSegmentationSettings == null) throw new ArgumentNullException(nameof(grainSegmentationSettings));
            if (foundGrains == null) throw new ArgumentNullException(nameof(foundGrains));

            var minimumParticleArea = MinimumArea(particleSplitterSettings.MinimumParticleSize.Value, particleSplitterSettings.PixelSize.Value);
            var minimumGrainArea = MinimumArea(grainSegmentationSettings.MinimumGrainSizeInMicrons, grainSegmentationSettings.BsePixelSizeInMicrons);
            var image = new GrayImage(imageFile);
            var whole = new Region(new Rectangle(0, 0, image.Width, image.Height), null);

            foreach (var particle in FindRegions(image, whole, particleSplitterSettings.IntensityThreshold, minimumParticleArea, cancellationToken))
            {
                var grains = new List<GrainRegion>();
                foreach (var grain in FindRegions(image, particle, grainSegmentationSettings.BackgroundThreshold, minimumGrainArea, cancellationToken))
                {
                    grains.Add(new GrainRegion(particle, grain.Bounds, grain.Mask));
                }

                if (grains.Count > 0)
                {
                    foundGrains(grains);
                }
            }
        }

        /// <summary>Pixel count of a circle whose diameter is the minimum size.</summary>
        private static double MinimumArea(double sizeInMicrons, double micronsPerPixel)
        {
            if (!(micronsPerPixel > 0)) throw new ArgumentOutOfRangeException(nameof(micronsPerPixel), micronsPerPixel, "The pixel size must be positive");
            var diameter = Math.Max(0, sizeInMicrons) / micronsPerPixel;
            return Math.PI * diameter * diameter / 4;
        }

        /// <summary>The 8-connected regions of pixels inside `within` brighter than threshold, of at least minimumArea pixels, in scan order.</summary>
        private static IEnumerable<Region> FindRegions(GrayImage image, Region within, int threshold, double minimumArea, CancellationToken cancellationToken)
        {
            var area = within.Bounds;
            var visited = new bool[area.Height, area.Width];
            var stack = new Stack<Point>();
            for (int y0 = 0; y0 < area.Height; y0++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int x0 = 0; x0 < area.Width; x0++)
                {
                    if (visited[y0, x0] || !IsForeground(image, within, threshold, x0, y0))
                    {
                        continue;
                    }

                    var pixels = new List<Point>();
                    visited[y0, x0] = true;
                    stack.Push(new Point(x0, y0));
                    while (stack.Count > 0)
                    {
                        var p = stack.Pop();
                        pixels.Add(p);
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int x = p.X + dx, y = p.Y + dy;
                                if (x >= 0 && y >= 0 && x < area.Width && y < area.Height && !visited[y, x] && IsForeground(image, within, threshold, x, y))
                                {
                                    visited[y, x] = true;
                                    stack.Push(new Point(x, y));
                                }
                            }
                        }
                    }

                    if (pixels.Count >= minimumArea)
                    {
                        yield return Region.FromPixels(area.Location, pixels);
                    }
                }
            }
        }

        private static bool IsForeground(GrayImage image, Region within, int threshold, int x, int y)
        {
            return (within.Mask == null || within.Mask[y, x, 0] != 0) && image[within.Bounds.X + x, within.Bounds.Y + y] > threshold;
        }

        /// <summary>A particle or grain: bounds in the image and its [y, x, 0] mask (null: the whole rectangle).</summary>
        private class Region : IParticleFragment<byte>
        {
            public Region(Rectangle bounds, byte[,,] mask)
            {
                Bounds = bounds;
                Mask = mask;
            }

            public Rectangle Bounds { get; }
            public byte[,,] Mask { get; }
            public int Left => Bounds.X;
            public int Top => Bounds.Y;

            public static Region FromPixels(Point offset, List<Point> pixels)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                foreach (var p in pixels)
                {
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                }

                var mask = new byte[maxY - minY + 1, maxX - minX + 1, 1];
                foreach (var p in pixels)
                {
                    mask[p.Y - minY, p.X - minX, 0] = byte.MaxValue;
                }

                return new Region(new Rectangle(offset.X + minX, offset.Y + minY, maxX - minX + 1, maxY - minY + 1), mask);
            }
        }

        /// <summary>The gray levels (0..255) of an image file.</summary>
        private class GrayImage
        {
            private readonly byte[] gray;

            public GrayImage(string file)
            {
                using (var bitmap = new Bitmap(file))
                {
                    Width = bitmap.Width;
                    Height = bitmap.Height;
                    gray = new byte[Width * Height];
                    var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var row = new int[Width];
                        for (int y = 0; y < Height; y++)
                        {
                            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, Width);
                            for (int x = 0; x < Width; x++)
                            {
                                var c = row[x];
                                gray[y * Width + x] = (byte)((((c >> 16) & 255) + ((c >> 8) & 255) + (c & 255)) / 3);
                            }
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                }
            }

            public int Width { get; }
            public int Height { get; }
            public byte this[int x, int y] => gray[y * Width + x];
        }
    }
}
