/*
 * Gets the grid locations from GridCreator and publishes them all in a single NewXRayLocations
 * event. It then draws them as opaque black single pixels on a transparent canvas the size of the
 * bitmap. Unlike the centroid strategy, no masks are produced and no segmentation timings are
 * recorded.
 */
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.LoggingService;
using ImageProcessing.SampleSegmentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.GriddedScanMapStrategy
{
    public class GriddedScanMapStrategy : IScanMapStrategy
    {
        private readonly GridCreator gridCreator;

        private int estimatedXRayCount;

        public GriddedScanMapStrategy()
        {
            this.gridCreator = new GridCreator();
        }

        public ScanMap CreateScanMap(Bitmap fieldImage, ScanMapSettings scanMapSettings, CancellationToken cancellationToken, SampleSegmentationSettings sampleSegmentationSettings = null, IProgress<string> progress = null)
        {
            // The setter raises its event only when the value changes. Resetting to 0 first means
            // that event fires again for any nonzero count, even one equal to the previous run's
            // count.
            EstimatedXRayCount = 0;
            var xraySpotLocations = gridCreator.CreateGridLocations(fieldImage, scanMapSettings, cancellationToken);
            EstimatedXRayCount = xraySpotLocations.Count;
            NewXRayLocations?.Invoke(this, new Common.EventArgs<List<XRayLocation>>(xraySpotLocations));
            // The canvas is sized from the bitmap itself and starts transparent.
            var grid = new ScanMapImage("Grid Map", new OpenCvSharp.Size(fieldImage.Width, fieldImage.Height), true);
            grid.DrawXraySpots(xraySpotLocations);

            var result = new ScanMap();
            result.Locations.AddRange(xraySpotLocations);
            result.ScanMapImages.Add(grid);
            // The grid path does no segmentation, so both timings are 0.
            result.GrainProcessTime = 0;
            result.ParticleSplitTime = 0;
            return result;
        }

        public event EventHandler<Common.EventArgs<List<XRayLocation>>> NewXRayLocations;

        public int EstimatedXRayCount
        {
            get => estimatedXRayCount;
            private set
            {
                if(value != estimatedXRayCount)
                {
                    estimatedXRayCount = value;
                    this.EstimatedXRayCountChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }
        public event EventHandler EstimatedXRayCountChanged;
    }
}
