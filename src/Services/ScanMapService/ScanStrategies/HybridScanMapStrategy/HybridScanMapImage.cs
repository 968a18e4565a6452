/*
 * Paints grain regions onto a single canvas with four 16-bit channels per pixel, which starts at
 * all zeros. DrawGrains passes each grain to DrawGrainRegion, which writes the grain's nonzero
 * pixels at its bounds offset in one random opaque colour. DrawGrains then saves the canvas to
 * ./hybrid.tif and returns the same shared Mat.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Bruker.Services.LoggingService;
using OpenCvSharp;
using Point = ImageProcessing.BasicTypes.Point;


namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.HybridScanMapStrategy
{
    public class HybridScanMapImage
    {
        public Mat Image { get; }

        /// <summary>
        /// Seeded with the current millisecond (0 to 999), so instances created at the same
        /// millisecond value produce the same colour sequence.
        /// </summary>
        private readonly Random rand = new Random(DateTime.Now.Millisecond);

        public HybridScanMapImage(Size imageSize)
        {
            Image = new Mat(imageSize, MatType.CV_16UC4);
            //initialize image to black
            Image.SetTo(new Scalar(0, 0, 0, 0), null);
        }


        public Mat DrawGrains(List<ImageProcessing.ParticleProcessing.GrainRegion> grains)
        {
            Log.Info($"Drawing {grains.Count} grains into one scan map image");
            int grainIndex = 0;
            foreach (var grain in grains)
            {
                DrawGrainRegion(grain,grainIndex++);
            }
            Image.SaveImage("./hybrid.tif");
            return Image;
        }

        public void DrawGrainRegion(ImageProcessing.ParticleProcessing.GrainRegion grain, int i)
        {
            var rgba = new Vec4w((ushort)(rand.Next(0, 65535)), 
                                      (ushort)(rand.Next(0, 65535)), 
                                      (ushort)(rand.Next(0, 65535)), 
                                      65535);
            for (int row = 0; row <= grain.Pixels.GetUpperBound(1); row++)
            {
                for (int col = 0; col <= grain.Pixels.GetUpperBound(0); col++)
                {
                    if (grain[row, col] != 0)
                    {
                        // Mat.Set takes the row first, so col plus Bounds.Y becomes the image row
                        // and row plus Bounds.X the column; where grains overlap, the later
                        // grain's colour remains.
                        Image.Set(col + grain.Bounds.Y,row+grain.Bounds.X , rgba);
                    }
                }
            }
        }
    }
}
