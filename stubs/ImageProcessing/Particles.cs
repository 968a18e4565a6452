// Stand-in for the ClassifiedResult and ImageProcessing.ParticleProcessing libraries: the particle and grain types
// the scan map strategies use (algorithm choices, a particle's offset, a grain's bounds, mask and acquisition point).
using System;
using System.Drawing;
using ClassifiedResult.Interface.Particles;

namespace ClassifiedResult.Interface.Particles
{
    public enum ParticleSplitterAlgorithm
    {
        New
    }

    public enum GrainSegmentationAlgorithm
    {
        NadeauPetersVersion,
        JanVersion,
        New
    }

    /// <summary>A connected region of foreground pixels; Left and Top are its offset in the image.</summary>
    public interface IParticleFragment<T>
    {
        int Left { get; }
        int Top { get; }
    }
}

namespace ImageProcessing.ParticleProcessing
{
    /// <summary>
    /// A grain inside a particle. Bounds are relative to the particle's Left/Top, BoundsWithinImage to the image.
    /// Pixels (= Mask) is [y, x, 0] within the bounds: 255 inside the grain, 0 outside.
    /// </summary>
    public class GrainRegion
    {
        public GrainRegion(IParticleFragment<byte> particle, Rectangle boundsWithinImage, byte[,,] pixels)
        {
            if (pixels.GetLength(0) != boundsWithinImage.Height || pixels.GetLength(1) != boundsWithinImage.Width)
            {
                throw new ArgumentException("The mask does not match the bounds", nameof(pixels));
            }

            BoundsWithinImage = boundsWithinImage;
            Bounds = new Rectangle(boundsWithinImage.X - particle.Left, boundsWithinImage.Y - particle.Top, boundsWithinImage.Width, boundsWithinImage.Height);
            Pixels = pixels;
            AcquisitionPoint = FindAcquisitionPoint();
        }

        public Rectangle Bounds { get; }
        public Rectangle BoundsWithinImage { get; }
        public byte[,,] Pixels { get; }
        public byte[,,] Mask => Pixels;

        /// <summary>The grain pixel nearest the grain's centroid, in image coordinates (inside the grain even when the centroid is not).</summary>
        public Point AcquisitionPoint { get; }

        public byte this[int x, int y] => Pixels[y, x, 0];

        private Point FindAcquisitionPoint()
        {
            double sumX = 0, sumY = 0;
            int area = 0;
            for (int y = 0; y < Bounds.Height; y++)
            {
                for (int x = 0; x < Bounds.Width; x++)
                {
                    if (this[x, y] != 0)
                    {
                        sumX += x;
                        sumY += y;
                        area++;
                    }
                }
            }

            if (area == 0)
            {
                throw new ArgumentException("A grain needs at least one pixel");
            }

            double cx = sumX / area, cy = sumY / area, best = double.MaxValue;
            var point = Point.Empty;
            for (int y = 0; y < Bounds.Height; y++)
            {
                for (int x = 0; x < Bounds.Width; x++)
                {
                    var d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                    if (this[x, y] != 0 && d < best)
                    {
                        best = d;
                        point = new Point(BoundsWithinImage.X + x, BoundsWithinImage.Y + y);
                    }
                }
            }

            return point;
        }
    }
}
