/*
 * Holds a four-channel OpenCV canvas with 16 bits per channel and draws scan-map overlays on it:
 * single pixels for X-ray points, filled rectangles for grid cells, and masked pixels for grains.
 * Colours are Vec4w values whose fourth channel acts as alpha. On a transparent canvas, any pixel
 * that is never drawn keeps alpha 0. XRayLocation pairs an acquisition point with the rectangle it
 * represents and an optional three-dimensional mask.
 */
using ClassifiedResult.Interface.Particles;
using ImageProcessing.ParticleProcessing;
using OpenCvSharp;
using System;
using System.Collections.Generic;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies
{
    public class ScanMapImage
    {
        public string Name { get; }
        public Mat Image { get; }
        /// <summary>
        /// Seeded from the current millisecond, so colours vary between runs. Two images created in
        /// the same millisecond get the same colour sequence.
        /// </summary>
        readonly Random rand = new Random(DateTime.Now.Millisecond);
        public ScanMapImage(string name, Size imageSize, bool transparent = true)
        {
            this.Name = name;

            // Create image canvas. 
            Image = new Mat(imageSize, MatType.CV_16UC4);
            // Channels range from 0 to 65535. A transparent canvas gets alpha 0, otherwise the
            // canvas is opaque black.
            Image.SetTo(new Scalar(0.0, 0.0, 0.0, transparent ? 0.0 : 65535.0));

            
        }

        public void DrawXraySpots(List<XRayLocation> locations)
        {
            foreach (var location in locations)
            {
                // Mat.Set takes the row and then the column, which is why Y comes before X.
                Image.Set(location.XRayCoordinate.Y, location.XRayCoordinate.X, new Vec4w(0, 0, 0, 65535));
            }
        }

        public void DrawGridRegions(List<XRayLocation> locations, bool colors = true)
        {
            // This grey is used only when colors is false. Otherwise every region gets its own
            // random colour.
            var coloredRegionColor = new Vec4w(20000, 20000, 20000, 65535);
            foreach (var region in locations)
            {
                if (colors)
                {
                    // The lower bound of 1000 keeps each channel away from near-black. Because the
                    // upper bound of Next is exclusive, 65535 itself is never chosen.
                    coloredRegionColor = new Vec4w((ushort)rand.Next(1000, 65535), (ushort)rand.Next(1000, 65535), (ushort)rand.Next(1000, 65535), 65535);
                }


                var yStart = region.RepresentedRegion.Y;
                var xStart = region.RepresentedRegion.X;
                // The rectangle's coordinates are used as absolute canvas positions, and every
                // pixel inside it is set.
                for (int yOffset = 0; yOffset < region.RepresentedRegion.Height; yOffset++)
                {
                    for (int xOffset = 0; xOffset < region.RepresentedRegion.Width; xOffset++)
                    {
                        Image.Set(yStart + yOffset, xStart + xOffset, coloredRegionColor);
                    }
                }
            }
        }
        public void DrawGrainRegionRandomColor(GrainRegion grain, IParticleFragment<byte> particle)
        {
            var color = new Vec4w((ushort)rand.Next(1000, 65535), (ushort)rand.Next(1000, 65535), (ushort)rand.Next(1000, 65535), 65535);
            DrawGrainRegion(grain, particle, color);
        }

        public void DrawGrainRegionWhite(GrainRegion grain, IParticleFragment<byte> particle)
        {
            var color = new Vec4w(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, ushort.MaxValue);
            DrawGrainRegion(grain, particle, color);
        }

        private void DrawGrainRegion(GrainRegion grain, IParticleFragment<byte> particle, Vec4w color)
        {
            // The upper bound of dimension 1 limits x and the upper bound of dimension 0 limits y.
            for (int x = 0; x <= grain.Pixels.GetUpperBound(1); x++)
            {
                for (int y = 0; y <= grain.Pixels.GetUpperBound(0); y++)
                {
                    // A zero marks a pixel outside the grain, and such pixels are left unchanged.
                    if (grain[x, y] == 0)
                    {
                        continue;
                    }

                    // The particle's top and left are added to the grain bounds to reach canvas
                    // coordinates.
                    Image.Set(y + grain.Bounds.Y + particle.Top, x + grain.Bounds.X + particle.Left, color);
                }
            }
        }
    }

    public class XRayLocation
    {
        public System.Drawing.Point XRayCoordinate { get; set; }
        public System.Drawing.Rectangle RepresentedRegion { get; set; }
        public byte[,,] RepresentedRegionMask { get; set; }

        public XRayLocation(System.Drawing.Point xRayCoordinate, System.Drawing.Rectangle representedRegion, byte[,,] mask) : this()
        {
            XRayCoordinate = xRayCoordinate;
            RepresentedRegion = representedRegion;
            RepresentedRegionMask = mask;
        }

        /// <summary>
        /// This parameterless constructor is marked obsolete. The three-argument constructor chains
        /// to it and then sets all three properties.
        /// </summary>
        [Obsolete()]
        public XRayLocation()
        {
        }
    }
}
