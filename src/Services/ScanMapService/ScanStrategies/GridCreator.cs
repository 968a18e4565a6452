/*
 * Lays a regular grid of X-ray points over the image and keeps only the points whose centre pixel
 * is at least as bright as the background threshold. The spacing in pixels is pixels per micron
 * times the spacing in microns. On each axis the first centre is offset by half the leftover
 * remainder, which roughly centres the grid. Each kept point also carries the rectangle of image
 * it stands for.
 */
using Fenvaza.Bruker.Services.LoggingService;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies
{
    public class GridCreator
    {
        public List<XRayLocation> CreateGridLocations(Bitmap fieldImage, ScanMapSettings scanMapSettings, CancellationToken cancellationToken)
        {
            var imageSize = scanMapSettings.Resolution;
            var pixelsPerMicron = scanMapSettings.PixelsPerMicron;
            var xRaySpacingInMicrometers = scanMapSettings.XRaySpacingInMicrometers;
            var backgroundBse = scanMapSettings.BackgroundBse;

            var xRaySpacingPixels = pixelsPerMicron * xRaySpacingInMicrometers;
            Log.Info($"[Grid Creator] xRaySpacingPixels = {xRaySpacingPixels}");
            // The remainder is taken on a double spacing, and only an exact multiple counts as
            // safe. For example, width 100 with spacing 20 leaves remainder 0.
            bool safeWidth = (imageSize.Width % xRaySpacingPixels) == 0;
            bool safeHeight = (imageSize.Height % xRaySpacingPixels) == 0;
            // Worked example: width 100 and spacing 30 leave a remainder of 10. The first centre
            // is at 5 and the later ones at 35, 65 and 95. The cells then span 0–20, 20–50, 50–80
            // and 80–100, so the edge cells are narrower.
            double initialWidthPointCenter = safeWidth
    ? xRaySpacingPixels / 2
    : (imageSize.Width % xRaySpacingPixels) / 2;

            double initialHeightPointCenter = safeHeight
                ? xRaySpacingPixels / 2
                : (imageSize.Height % xRaySpacingPixels) / 2;

            var xrayLocations = new List<XRayLocation>();
            // A threshold of exactly 1.0 returns an empty list before any pixel is read.
            if (backgroundBse == 1.0)
            {
                return xrayLocations;
            }
            // A spacing under about one pixel would round this to 0. Raising it to 1 keeps each
            // cell's end past its centre.
            var halfSpacing = (int)Math.Round(xRaySpacingPixels / 2);

            if (halfSpacing < 1)
            {
                halfSpacing = 1;
            }

            var heightIndex = imageSize.Height - 1;
            var widthIndex = imageSize.Width - 1;

            
            var ystart = 0;
            double yCenter = initialHeightPointCenter;
            while (ystart <= heightIndex)
            {
     
                // Centres beyond the last row are clamped to it, so the final partial cell samples
                // the edge pixel.
                var yCenterInBounds = (int)yCenter > heightIndex ? heightIndex : (int)yCenter;
                var yEnd = Math.Min(yCenterInBounds + halfSpacing, imageSize.Height);
              
                int xStart = 0; // Starting point for the inner loop
                double xCenter = initialWidthPointCenter;
                while(xStart <= widthIndex)
                {
                    // Calculate the center of the current quadrant
                    int xCenterInBounds = (int)xCenter > widthIndex ? widthIndex : (int)xCenter;
                    var xEnd = Math.Min(xCenterInBounds + halfSpacing, imageSize.Width);

                    // Only the single centre pixel is sampled, not an average over the cell.
                    // GetPixel takes x first, then y.
                    var currentPixel = fieldImage.GetPixel(xCenterInBounds,yCenterInBounds);

                    // GetBrightness returns HSL lightness from 0 to 1, which is the same scale as
                    // BackgroundBse.
                    if(currentPixel.GetBrightness() >= backgroundBse) 
                    {
                        // The cell runs from where the previous cell ended to half a spacing past
                        // this centre, clipped to the image size.
                        var rectangle = new Rectangle(xStart, ystart, xEnd - xStart, yEnd - ystart);
                      
                        // Create and add the X-ray location
                        var xrayLocation = new XRayLocation(
                           new Point(xCenterInBounds, yCenterInBounds),
                           rectangle,
                           null
                       );
                        xrayLocations.Add(xrayLocation);
                    }
                    // Cancellation is checked once per grid point, so it takes effect between
                    // pixel reads.
                    cancellationToken.ThrowIfCancellationRequested();
                    xStart = xEnd; // Move start to the end of the current quadrant
                    xCenter += xRaySpacingPixels; // Move to the center of the next quadrant
                }
                ystart = yEnd;
                yCenter += xRaySpacingPixels;
            }
            Log.Info($"[Grid Creator] Created {xrayLocations.Count} scan locations");

            return xrayLocations;
        }

      
    }
}
