using Fei.Applications.NanoMineral.BasicTypes.Models;
using Fei.Applications.NanoMineral.Utils;
using System.Collections.Generic;
using System.Drawing;

namespace Fenvaza.Bruker.Services.ImageCreationService
{
    /// <summary>
    /// Service that draws element images from element quants and and a base image.
    /// </summary>
    public class ElementImageDrawer : IElementImageDrawer
    {
        /// <summary>
        /// Draws an element image from element quants and bitmap
        /// </summary>
        /// <param name="elementQuantifications">Specific element quants</param>
        /// <param name="bitmap">Base to draw to</param>
        public void DrawElementImage(IEnumerable<QuantifiedElement> elementQuantifications, Bitmap bitmap)
        {
            // The bitmap stays locked read-write for the whole loop and is unlocked when the using
            // block disposes it, so every region is written under one lock.
            using (var lockedBitmap = LockedBitmap.CreateReadWrite(bitmap))
            {
                foreach (var quant in elementQuantifications)
                {
                    var region = quant.MeasuredPoint.RepresentedRegion;
                    var regionMask = quant.MeasuredPoint.RepresentedRegionMask;

                    // Concentration is taken as a fraction scaled to 0..255; the cast drops the
                    // fraction, so 0.5 gives 127, not 128.
                    lockedBitmap.SetRegion(region, regionMask, (byte)(quant.Concentration * byte.MaxValue));
                }
            }
        }
    }
}
