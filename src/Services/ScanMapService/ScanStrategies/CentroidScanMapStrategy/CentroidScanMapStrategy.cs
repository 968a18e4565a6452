/*
 * Builds a scan map by segmenting the image into grains and placing one X-ray location at each
 * grain's acquisition point. The bitmap is saved to a temporary TIFF because the segmentor takes a
 * file path. Each collection of grains handed to the callback is checked against all locations
 * kept so far. New ones are added to the shared scan map and raised as a NewXRayLocations event,
 * followed by EstimatedXRayCountChanged. The scan map and counters are instance fields, reset at
 * the start of each call and shared by every call on the instance.
 */
using ClassifiedResult.Interface.Particles;
using Fenvaza.Bruker.Common;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.LoggingService;
using ImageProcessing.SampleSegmentation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace Fenvaza.Bruker.Services.ScanMapService.ScanStrategies.CentroidScanMapStrategy
{
    public class CentroidScanMapStrategy : IScanMapStrategy
    {

        /// <summary>
        /// This field is replaced at the start of each CreateScanMap. The callback appends to it,
        /// and it is the object returned.
        /// </summary>
        private ScanMap scanMap;
        /// <summary>
        /// Counts every grain reported, duplicates included. EstimatedXRayCount subtracts
        /// droppedLocations from it.
        /// </summary>
        private int foundXrayLocations = 0;
        private ISampleSegmentor sampleSegmentor;
        private readonly IConfigurationService configurationService;
        private int droppedLocations;

        public CentroidScanMapStrategy(IConfigurationService configurationService)
        {
            this.configurationService = configurationService;
            // One segmentor is created per strategy, so its algorithm choices carry over from one
            // call to the next.
            sampleSegmentor = new SampleSegmentor();
        }

        private void OnEstimatedXRayCountChanged(object sender, EventArgs e)
        {
            EstimatedXRayCountChanged?.Invoke(this, EventArgs.Empty);
        }

        public ScanMap CreateScanMap(Bitmap fieldImage, ScanMapSettings scanMapSettings, CancellationToken cancellationToken, SampleSegmentationSettings sampleSegmentationSettings = null, IProgress<string> progress = null)
        {
            scanMap = new ScanMap();
            droppedLocations = 0;
            foundXrayLocations = 0;
            cancellationToken.ThrowIfCancellationRequested();
            // Both algorithm flags are only ever switched to New here and never back. Once the
            // configuration turns them on, they stay on for this segmentor.
            if(configurationService.UseNewGrainSegmentationAlgorithm)
            {
                sampleSegmentor.GrainSegmentationAlgorithm = GrainSegmentationAlgorithm.New;
            }
            if(configurationService.UseNewParticlesSplitterAlgorithm)
            {
                sampleSegmentor.ParticleSplitAlgorithm = ClassifiedResult.Interface.Particles.ParticleSplitterAlgorithm.New;
            }
            // Scales the 0 to 1 background value to 0 to 255, and the cast truncates. For example,
            // 0.5 gives 127.5, which becomes 127.
            var intensityThreshold = (short)(scanMapSettings.BackgroundBse * 255d);
            // Inverts the scale: 4 pixels per micron gives 0.25 microns per pixel.
            var pixelSize = StronglyTypedDouble<MicronsPerPixel>.Create(1 / scanMapSettings.PixelsPerMicron);
            var minimumGrainSize = StronglyTypedDouble<LengthMicrons>.Create(scanMapSettings.GrainSizeInMicrons);

            ParticleSplitterSettings particleSplitterSettings;
            GrainSegmentationSettings grainSegmentationSettings;

            // Settings supplied by the caller replace both segmentation settings entirely. The
            // threshold, pixel size and grain size computed above are then ignored for
            // segmentation.
            if (sampleSegmentationSettings != null)
            {
                particleSplitterSettings = sampleSegmentationSettings.ParticleSplitterSettings;
                grainSegmentationSettings = sampleSegmentationSettings.GrainSegmentationSettings;
            }
            else
            {
                particleSplitterSettings = new ParticleSplitterSettings(intensityThreshold, pixelSize, minimumGrainSize);
                grainSegmentationSettings = new GrainSegmentationSettings()
                {
                    BackgroundThreshold = intensityThreshold,
                    BsePixelSizeInMicrons = pixelSize.Value,
                    MinimumGrainSizeInMicrons = minimumGrainSize.Value
                };
            }

            // A new Guid in the file name keeps repeated or concurrent runs from writing over each
            // other's temporary image.
            var fileLoc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tif");
            fieldImage.Save(fileLoc);

            try
            {
            // Each call of this callback receives a collection of grains and updates scanMap and
            // both counters before raising the events.
            sampleSegmentor.FindGrainsForDrawing(fileLoc, particleSplitterSettings, grainSegmentationSettings, cancellationToken, (foundGrains =>
            {
                var locations = new List<XRayLocation>();
                foreach (var grain in foundGrains)
                {
                   
                    
                    var location = new XRayLocation(grain.AcquisitionPoint, grain.BoundsWithinImage, grain.Mask);

                    //It appears that there are occasional duplicates (assuming due to a floating point inaccuracy). Acquiring the same point twice must be avoided,
                    //so a point that is already present is skipped and counted as dropped. 

                    foundXrayLocations++;
                    // A point counts as a duplicate only on exact Point equality. The check scans
                    // every location kept so far, so its cost grows with the number of locations
                    // already found.
                    if (scanMap.Locations.All(x => x.XRayCoordinate != grain.AcquisitionPoint))
                    {
                        locations.Add(location);
                        scanMap.Locations.Add(location);
                    }
                    else
                    {
                        droppedLocations++;
                    }

                }

                // Notify new xray locations.
                this.NewXRayLocations?.Invoke(this, new Common.EventArgs<List<XRayLocation>>(locations));
                // This event is raised after every collection of grains, even when every grain was
                // a duplicate and the count did not change. The grid strategy, by contrast, raises
                // it only on a change.
                OnEstimatedXRayCountChanged(this, EventArgs.Empty);
            }));
            }
            finally
            {
                // Runs even when segmentation throws or is cancelled, so the temporary TIFF is
                // removed in either case.
                File.Delete(fileLoc);
            }

            // This count excludes dropped duplicates, so it matches EstimatedXRayCount.
            Log.Info($"[Centroid scan map strategy] Created {scanMap.Locations.Count} scan locations");
            return scanMap;
        }

        public event EventHandler<Common.EventArgs<List<XRayLocation>>> NewXRayLocations;

        public int EstimatedXRayCount
        {
            get
            {
                // After each collection of grains this equals scanMap.Locations.Count. For
                // example, 10 grains found with 2 duplicates gives 8.
                return foundXrayLocations - droppedLocations;
            }
        }
        public event EventHandler EstimatedXRayCountChanged;
    }
}
