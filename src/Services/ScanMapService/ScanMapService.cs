/*
 * Turns an image into X-ray acquisition locations by switching on the scan mode to either a grid
 * strategy or a centroid strategy. The service re-raises each strategy's new-location events as
 * its own newXRayLocation event, with itself as sender. It also copies the strategy's estimated
 * X-ray count into its own property, which raises a change event only when the value differs.
 * ScanMap holds the result: locations, overlay images and two timing values. ScanMapSettings
 * carries the resolution, scale, spacing, grain size and background threshold that the strategies
 * read.
 */
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.LoggingService;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.CentroidScanMapStrategy;
using Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.GriddedScanMapStrategy;
using ImageProcessing.SampleSegmentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Fenvaza.Bruker.Services.ScanMapService
{
    public class ScanMap 
    {
        public List<ScanMapImage> ScanMapImages { get; set; } = new List<ScanMapImage>();
        public List<XRayLocation> Locations { get; set; } = new List<XRayLocation>();
        public double ParticleSplitTime { get; set; }
        public double GrainProcessTime { get; set; }
    }

    public class ScanMapService : IScanMapsService
    {
        public IScanMapStrategy GriddedScanMapStrategy { get; }
        public IScanMapStrategy CentroidScanMapStrategy { get; }

        private int estimatedXRayCount;

        public ScanMapService(IConfigurationService configurationService)
        {
            GriddedScanMapStrategy = new GriddedScanMapStrategy();
            CentroidScanMapStrategy = new CentroidScanMapStrategy(configurationService);

            // Both strategies stay subscribed for the life of the service. Because each event is
            // re-raised with this service as sender, subscribers cannot tell which strategy
            // produced the locations.
            this.GriddedScanMapStrategy.NewXRayLocations += (sender, args) =>
            {
                newXRayLocation?.Invoke(this, args);
            };

            this.CentroidScanMapStrategy.NewXRayLocations += (sender, args) =>
            {
                newXRayLocation?.Invoke(this, args);
            };

            // Raise change events
            this.GriddedScanMapStrategy.EstimatedXRayCountChanged += (sender, args) =>
            {
                // The count is copied from whichever strategy reported last, so it follows the
                // most recently running strategy.
                this.EstimatedXRayCount = this.GriddedScanMapStrategy.EstimatedXRayCount;
            };

            this.CentroidScanMapStrategy.EstimatedXRayCountChanged += (sender, args) =>
            {
                this.EstimatedXRayCount = this.CentroidScanMapStrategy.EstimatedXRayCount;
            };
        }

        public ScanMap GetScanMap(Bitmap inputImage, ScanMapSettings settings, CancellationToken cancellationToken, SampleSegmentationSettings sampleSegmentationSettings = null, IProgress<string> progress = null)
        {
            Log.Info($"Creating {settings.ScanMode} scan map for image of size {inputImage.Width}x{inputImage.Height}");

            switch (settings.ScanMode)
            {
                case ScanMode.Grid:
                    return GriddedScanMapStrategy.CreateScanMap(inputImage, settings, cancellationToken);

                case ScanMode.Centroid:
                    // Only the centroid strategy receives the segmentation settings and the
                    // progress reporter. The grid call does not pass them on.
                    return CentroidScanMapStrategy.CreateScanMap(inputImage, settings, cancellationToken, sampleSegmentationSettings, progress);

                default:
                    // Any ScanMode value without a case above ends here with an ArgumentException.
                    throw new ArgumentException($"No scan mode implementation for scan mode {settings.ScanMode}:");
            }
        }
    
        public event EventHandler<Common.EventArgs<List<XRayLocation>>> newXRayLocation;

        public int EstimatedXRayCount
        {
            get => estimatedXRayCount;
            private set
            {
                // This comparison suppresses the change event when a strategy reports the same
                // count again.
                if (estimatedXRayCount != value)
                {
                    estimatedXRayCount = value;
                    this.EstimatedXRayCountChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }
        public event EventHandler EstimatedXRayCountChanged;
    }
    
    public class ScanMapSettings
    {
        public ScanMode ScanMode { get; set; }

        public Size Resolution { get; set; }
        /// <summary>
        /// The centroid strategy inverts this to microns per pixel, so a value of 0 yields an
        /// infinite pixel size there.
        /// </summary>
        public double PixelsPerMicron { get; set; }
        public double XRaySpacingInMicrometers { get; set; }
        public double GrainSizeInMicrons { get; set; }
        /// <summary>
        /// The grid path compares this value directly with Color.GetBrightness, which ranges from 0
        /// to 1. The centroid path multiplies it by 255 to get an intensity threshold.
        /// </summary>
        public double BackgroundBse { get; set; }
    }
}
